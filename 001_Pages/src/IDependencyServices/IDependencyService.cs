/*
 * Platform services that the shared pages reach through Xamarin.Forms DependencyService: a
 * progress dialog, toasts, version and build, app exit, Wi-Fi name and IP address, and logging.
 */
using System;

namespace Valmezo.IDependencyServices
{
    public interface IDependencyService
    {
        void showDialog(bool isCancelable = false);
        void DismissDialog();
        string GetVersion();
        long GetBuild();
        void CloseApp();
        void showToast(string message, bool isCenter = false, bool IsLongToast = false);
        string GetNetworkName();
        string GetIPAddress();
        void WriteLogInfo(string message);
        void WriteLogDebug(string message);
        void WriteLogError(string message);
        void WriteLogError(Exception e);
    }
}
