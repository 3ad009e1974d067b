using Jalromex.World;

namespace Jalromex.Entities
{
    /// <summary>
    /// Makes the game's entities by type number, for the level that is given one.
    /// </summary>
    public abstract class EntityFactory
    {
        public abstract Entity CreateEntity(int type, int x, int y, bool active, GridLayer layer);
        public abstract Entity CreateEntitySetId(int type, int id, int x, int y, bool active, GridLayer layer);
    }
}
