/*
 * Abstract WPF window base that gives subclasses two overridable hooks, for receiving parameters
 * and for switching language, and turns an LCResult error code into a localized message.
 * DisplayLCResultErrors shows that message: it sets the text to black, fills it from
 * GetLCErrorString, and shows the failure image when an image control is given.
 */
using dalnenix.lc.utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalnenix.lc.ui {
    public abstract class BasicWindow : Window {
        /// <summary>
        /// Default does nothing, so subclasses override it only when they take parameters.
        /// </summary>
        public virtual void SetParam(object[] param) { }
        public virtual void SwitchLanguage() {}
        /// <summary>
        /// imageControl may be null, and then only the text is updated; textControl is used without
        /// a null check.
        /// </summary>
        protected void DisplayLCResultErrors(LCResult result, TextBlock textControl, Image imageControl) {
            // Resets the colour to black, so any colour set earlier on this TextBlock is replaced.
            textControl.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            textControl.Text = GetLCErrorString(result);
            if (imageControl != null) {
                imageControl.Source = ResourceExchange.UriToImageSource(ResourceExchange.KeyToResource("detectresult.failure"));
            }
        }
        /// <summary>
        /// Each listed code maps to a base resource key, and any other value falls to the "unknown"
        /// key, so a message is always looked up. A non-empty type is appended as a dotted suffix,
        /// for example LCERR_NO_INTERNET with type "title" gives
        /// "mainwnd.info.lcresult.nointernet.title".
        /// </summary>
        protected string GetLCErrorString(LCResult result, string type="")
        {
            String resKey = string.Empty;
            switch (result)
            {
                case LCResult.LCERR_GENERAL_FAILURE:
                    resKey = "mainwnd.info.lcresult.generalfail";
                    break;
                case LCResult.LCERR_NO_LICENSE_FILE:
                    resKey = "mainwnd.info.lcresult.nolicfile";
                    break;
                case LCResult.LCERR_NO_MORE_LICENSES:
                    resKey = "mainwnd.info.lcresult.nomorelic";
                    break;
                case LCResult.LCERR_NO_LICENSES:
                    resKey = "mainwnd.info.lcresult.nolicense";
                    break;
                case LCResult.LCERR_NO_INTERNET:
                    resKey = "mainwnd.info.lcresult.nointernet";
                    break;
                case LCResult.LCERR_INVALID_KEY:
                    resKey = "mainwnd.info.lcresult.invalidkey";
                    break;
                case LCResult.LCERR_CANNOT_DEACTIVATE:
                    resKey = "mainwnd.info.lcresult.cannotdeact";
                    break;
                case LCResult.LCERR_RIGHTS_EXPIRED:
                    resKey = "mainwnd.info.lcresult.rightsexp";
                    break;
                case LCResult.LCERR_CANNOT_CREATE_FILE:
                    resKey = "mainwnd.info.lcresult.cannotcreatefile";
                    break;
                case LCResult.LCERR_CANNOT_READ_FILE:
                    resKey = "mainwnd.info.lcresult.cannotreadfile";
                    break;
                case LCResult.LCERR_NEED_ACTIVATION_KEY:
                    resKey = "mainwnd.info.lcresult.needkey";
                    break;
                case LCResult.LCERR_EXPIRED_LICENSE:
                    resKey = "mainwnd.info.lcresult.licexpired";
                    break;
                case LCResult.LCERR_INVALID_HANDLE:
                    resKey = "mainwnd.info.lcresult.invalidhandle";
                    break;
                case LCResult.LCERR_DEVICE_IDENTITY:
                    resKey = "mainwnd.info.lcresult.lcerrdeviceidentity";
                    break;
                case LCResult.LCERR_CLOCK_WINDBACK:
                    resKey = "mainwnd.info.lcresult.lcerrclockwindback";
                    break;
                case LCResult.LCERR_RESTORE_FAIL:
                    resKey = "mainwnd.info.lcresult.lcerrrestorefail";
                    break;
                // Catches codes not listed above, including any added to LCResult later.
                default:
                    resKey = "mainwnd.info.lcresult.unknown";
                    break;
            }
            if (type!=string.Empty)
                resKey = resKey +"."+ type;
            return ResourceExchange.KeyToResource(resKey);
        }
    }
}
