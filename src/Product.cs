namespace NorvoRo
{
    public enum Product { DiamondMaps = 0, Subsurface };  // Current products supported
}
