namespace dalnenix.lc.utils
{
    /// <summary>
    /// Field type of DeviceStatus; no caller reads a member of it.
    /// </summary>
    public enum ShowWarning
    {
    }
}
