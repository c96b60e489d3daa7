namespace dalnenix.lc.utils
{
    /// <summary>
    /// A call queued on a window's Dispatcher with one argument.
    /// </summary>
    public delegate void EventReceived(object param);
}
