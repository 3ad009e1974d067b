namespace Tianxia.Model
{
    /// <summary>
    /// The interface for reading terrain height values.
    /// </summary>
    public interface ITerrainData
    {
        float ReadMap(int x, int y);
    }
}
