/*
 * Stand-in for the Infralution.Localization.Wpf library, which is not served: only the member that
 * the program calls. Setting UICulture changes the UI culture of the current thread and of the
 * threads started after it.
 */
using System.Globalization;
using System.Threading;

namespace Infralution.Localization.Wpf
{
    public static class CultureManager
    {
        public static CultureInfo UICulture
        {
            get { return Thread.CurrentThread.CurrentUICulture; }
            set
            {
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }
    }
}
