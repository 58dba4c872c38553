namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Whether an instance is the primary one that the registry names, or another one.
    /// </summary>
    public enum InstanceTypes
    {
        Secondary = 0,
        PrimaryInstance = 1
    }
}
