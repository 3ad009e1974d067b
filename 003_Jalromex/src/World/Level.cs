/*
 * Holds a level's grid and entity factory, and forwards loading, saving, updating, drawing and
 * resource loading to the grid. Load reads the one "map" element of an XML file into the grid.
 * Save writes a Level root with an id attribute and a map child that the grid fills. Entity
 * creation goes to the factory and yields null when no factory was given.
 */
using System;
using System.Xml;


using SdlDotNet.Graphics;
using System.Drawing;

using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Entities;

namespace Jalromex.World
{
    public class Level
    {
        /// <summary>
        /// Written by Save as the id attribute; nothing in this class assigns it, so it stays 0.
        /// </summary>
        private int mMapID;
        EntityFactory mEntityFactory;
        public EntityFactory EntFact
        {
            get { return mEntityFactory; }
        }

        LevelGrid mGrid;
        public LevelGrid Grid
        {
            get { return mGrid; }
        }

        public Level(EntityFactory ef)
        {
            mGrid = new LevelGrid(this);

            mEntityFactory = ef;
        }
        
        public Entity CreateEntity(int type, int x, int y, bool active, GridLayer layer) 
        {
            if (mEntityFactory == null)
                return null;

            return mEntityFactory.CreateEntity(type, x, y, active, layer);
        }

        public Entity CreateEntitySetId(int type, int id, int x, int y, bool active, GridLayer layer)
        {
            if (mEntityFactory == null)
                return null;

            return mEntityFactory.CreateEntitySetId(type, id, x, y, active, layer);
        }

        public void Load(string filename)
        {
            // The check is case-sensitive: "level1" becomes "level1.xml", but "level1.XML" becomes
            // "level1.XML.xml".
            if (!filename.EndsWith(".xml"))
                filename += ".xml";

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources such as DTDs are not fetched while loading.
            doc.XmlResolver = null;
            doc.Load(filename);

            XmlNodeList nl = doc.GetElementsByTagName("map");
            // More than one map element throws. With none, nl[0] returns null and the grid
            // receives null.
            if (nl.Count > 1)
                throw new Exception("Too many 'map' elements.");

            mGrid.Load((XmlElement)nl[0], this);
        }

        public void Save(string filename)
        {
            if (!filename.EndsWith(".xml"))
                filename += ".xml";

            XmlDocument doc = new XmlDocument();

            XmlAttribute attr = null;

            // Empty encoding and standalone values leave those attributes out of the declaration.
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "", ""));

            XmlElement el_Level = doc.CreateElement("Level");   // create an element node
            attr = doc.CreateAttribute("id");
            attr.Value = string.Format("{0}", mMapID);
            el_Level.Attributes.Append(attr);
            doc.AppendChild(el_Level);

            XmlElement subel_map = doc.CreateElement("map");   // create an element node
            // The grid fills the map element before it is attached under Level.
            mGrid.Save(doc, subel_map);
            el_Level.AppendChild(subel_map);

            doc.Save(filename);
        }

        public void Update(float TimeInterval)
        {
            mGrid.Update(TimeInterval);
        }

        public void Draw(Surface surface, Rectangle screenRect, Vector2i worldOriginInScreenSpace, float zoom, float firstLayerZ, float layerZInterval)
        {
            mGrid.Draw(surface, screenRect, worldOriginInScreenSpace, zoom, firstLayerZ, layerZInterval);
        }

        public void LoadResources()
        {
            mGrid.LoadResources();
        }
    }
}
