/*
 * Logs an exception through the platform service. Any error while logging, or a missing service,
 * is swallowed, so reporting itself never throws.
 */
using System;
using Valmezo.IDependencyServices;
using Xamarin.Forms;

namespace Valmezo.Services
{
    public static class AnalyticsService
    {
        public static void Report(Exception ex)
        {
            try
            {
                DependencyService.Get<IDependencyService>()?.WriteLogError(ex);
            }
            catch (Exception) { }
        }
    }
}
