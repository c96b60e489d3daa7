namespace dalnenix.lc.utils
{
    /// <summary>
    /// Handler of DataManagement.LicenseManagementEvent. The sender is the boxed eActionType.
    /// </summary>
    delegate void NotificationEventHandler(object sender, NotificationEventArgs e);
}
