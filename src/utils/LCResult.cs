namespace dalnenix.lc.utils
{
    /// <summary>
    /// Return codes of the licence runtime. Zero is success and the runtime's failures are
    /// negative. LCERR_UNKNOWN and LCERR_DLL_NOT_LOADED are set by managed code only.
    /// </summary>
    public enum LCResult
    {
        LCERR_SUCCESSFUL = 0,
        LCERR_GENERAL_FAILURE = -1,
        LCERR_NO_LICENSE_FILE = -2,
        LCERR_NO_MORE_LICENSES = -3,
        LCERR_NO_LICENSES = -4,
        LCERR_NO_INTERNET = -5,
        LCERR_INVALID_KEY = -6,
        LCERR_CANNOT_DEACTIVATE = -7,
        LCERR_RIGHTS_EXPIRED = -8,
        LCERR_CANNOT_CREATE_FILE = -9,
        LCERR_CANNOT_READ_FILE = -10,
        LCERR_NEED_ACTIVATION_KEY = -11,
        LCERR_EXPIRED_LICENSE = -12,
        LCERR_INVALID_HANDLE = -13,
        LCERR_DEVICE_IDENTITY = -14,
        LCERR_CLOCK_WINDBACK = -15,
        LCERR_RESTORE_FAIL = -16,
        LCERR_UNKNOWN = -100,
        LCERR_DLL_NOT_LOADED = -101
    }
}
