namespace HPConfiguration
{
    /// <summary>
    /// Used by the listeners to marshal a reload onto their UI thread.
    /// </summary>
    public delegate void ConfigChangedDelegate();
}
