/*
 * Static helpers for toasts, alerts, prompts and loading dialogs shown through the main page, plus
 * wrappers that await groups of tasks and report failures instead of throwing. Toasts and alerts
 * are posted with BeginInvokeOnMainThread. The Task-returning alert variants bridge that posting
 * back to the caller through a TaskCompletionSource, which completes once the alert closes.
 * Platform services such as toasts, dialogs, logging and app shutdown come from the
 * IDependencyService registered with DependencyService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Valmezo.Enumeration;
using Valmezo.Controllers;
using Valmezo.IDependencyServices;

namespace Valmezo.Helpers
{
    public static class Config
    {
        public static void ShowToast(string Messages, bool Iscenter = false)
        {
            // The toast is posted to the main thread so this can be called from background tasks;
            // the method returns before the toast appears.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                Xamarin.Forms.DependencyService.Get<IDependencyService>().showToast(Messages, Iscenter);
            });
        }

        public static void DisplayAlertMainPage(string Title, string Message)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await Currentpage().DisplayAlert(Title, Message, "OK");
            });
        }

        // DisplayAlert with a Task that can be awaited.
        public static Task DisplayAlertMainPage_Task(string title, string message, string cancelstr)
        {
            // Completes only after the user dismisses the alert, so callers on any thread can
            // await it.
            var tcs = new TaskCompletionSource<bool>();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await Currentpage().DisplayAlert(title, message, cancelstr);
                tcs.SetResult(true);
            });
            return tcs.Task;
        }

        // For stuff like Save or No/Yes
        public static Task<bool> DisplayAlertMainPage_Task(string title, string message, string acceptstr, string cancelstr)
        {
            var tcs = new TaskCompletionSource<bool>();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                // The result is true when the accept button was chosen and false for cancel.
                tcs.SetResult(await Currentpage().DisplayAlert(title, message, acceptstr, cancelstr));
            });
            return tcs.Task;
        }


        // DisplayPrompt and input as string
        public static async Task<string> DisplayPromptMainPageNumeric(string Title, string Msg, string OK, string Cancel, string Hint, int MaxTextLen=-1)
        {
            Xamarin.Forms.Keyboard keyboard;
            // Android gets the Telephone keyboard and iOS the Numeric one; any other platform
            // throws before a prompt is shown.
            switch (Xamarin.Forms.Device.RuntimePlatform)
            {
                case "Android":
                    keyboard = Xamarin.Forms.Keyboard.Telephone;
                    break;
                case "iOS": 
                    keyboard = Xamarin.Forms.Keyboard.Numeric;
                    break;
                default:
                    throw new Exception("Unsupported platform");
            }

            // The result is the entered text, or null when the user cancels; a MaxTextLen of -1
            // sets no length limit.
            return await Currentpage().DisplayPromptAsync(Title, Msg, OK, Cancel, Hint, MaxTextLen, keyboard, "");
        }

        public static async Task<string> DisplayPromptMainPageAlpha(string Title, string Msg, string OK, string Cancel, string Hint, int MaxTextLen=-1)
        {
            Xamarin.Forms.Keyboard keyboard;
            switch (Xamarin.Forms.Device.RuntimePlatform)
            {
                case "Android":
                    keyboard = Xamarin.Forms.Keyboard.Plain;
                    break;
                case "iOS":
                    keyboard = Xamarin.Forms.Keyboard.Plain;
                    break;
                default:
                    throw new Exception("Unsupported platform");
            }

            return await Currentpage().DisplayPromptAsync(Title, Msg, OK, Cancel, Hint, MaxTextLen, keyboard, "");
        }

        public static async Task<string> DisplayPromptMainPageAlphaCaps(string Title, string Msg, string OK, string Cancel, string Hint, int MaxTextLen=-1)
        {
            // Unlike the two prompts above, this one does not check the platform, because it
            // builds the keyboard directly with character capitalization.
            Xamarin.Forms.Keyboard keyboard = Xamarin.Forms.Keyboard.Create(Xamarin.Forms.KeyboardFlags.CapitalizeCharacter);
            return await Currentpage().DisplayPromptAsync(Title, Msg, OK, Cancel, Hint, MaxTextLen, keyboard, "");
        }


        /// <summary>
        ///  Display popup asking to enter some numeric value. Value is returned by calling function or -1 if canceled.
        /// </summary>
        /// <param name="MinVal">Smallest value acceptable.</param>
        /// <param name="MaxVal">Largest value acceptable.</param>
        /// <param name="DefaultValueHint">Default to show.</param>
        /// <returns></returns>
        public static async Task<int> PromptForNumericOption(string Ti, string Msg, int MinVal, int MaxVal, string DefaultValueHint)
        {
            var ResultString = await DisplayPromptMainPageNumeric(Ti, Msg, "Set", "Cancel", DefaultValueHint, -1);

            if (string.IsNullOrEmpty(ResultString))
            {
                //canceled
                return -1;
            }

            // Value entered. validate
            int ResultInt;
            // Non-numeric text becomes -1, which then fails the range check whenever MinVal is
            // above -1. For example, "abc" with range 1..10 shows the range alert and returns -1.
            if (!int.TryParse(ResultString, out ResultInt))
            {
                //not an integer number
                ResultInt = -1;
            }

            // Both bounds are inclusive: with MinVal 1 and MaxVal 10, both 1 and 10 pass, while 11
            // waits for the alert to be dismissed and then returns -1.
            if (ResultInt < MinVal || ResultInt > MaxVal)
            {
                await DisplayAlertMainPage_Task("Error", $"Value must be between {MinVal} and {MaxVal}", "OK");
                ResultInt = -1;
            }

            return ResultInt;
        }

        public static void CloseApplication()
        {
            // App.Me is disposed before the platform close call, and this step is skipped when it
            // is null.
            if (D6500.App.Me != null) { D6500.App.Me.Dispose(); }
            Xamarin.Forms.DependencyService.Get<IDependencyService>().CloseApp();
        }

        public static void ShowLoadingDialog(bool isCancelable = false)
        {
            Xamarin.Forms.DependencyService.Get<IDependencyService>().showDialog(isCancelable);
        }

        public static void DismissLoadingDialog()
        {
            Xamarin.Forms.DependencyService.Get<IDependencyService>().DismissDialog();
        }


        public static Xamarin.Forms.Page Currentpage()
        {
            // Every alert and prompt above is shown through this page.
            return Xamarin.Forms.Application.Current.MainPage;
        }

        /// <summary>
        /// Awaits all the tasks and discards their results; no exception reaches the caller.
        /// Awaiting WhenAll rethrows only the first exception, so the AggregateException branch
        /// runs only when a task itself fails with one. Every other failure, including a null
        /// TaskArray, is logged through the dependency service.
        /// </summary>
        public static async Task BoolTaskWhenAll_Safe(IEnumerable<Task<bool>> TaskArray)
        {
            try
            {
                await Task.WhenAll(TaskArray);
            }
            catch (AggregateException aex)
            {
                AggregateException exs = aex.Flatten();
                GenFunc.WriteConsoleMsg("Following errors occurred:");
                foreach (Exception ex in exs.InnerExceptions)
                {
                    GenFunc.WriteConsoleMsg("     " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Xamarin.Forms.DependencyService.Get<IDependencyService>().WriteLogError(ex);
            }
        }

        /// <summary>
        /// Same handling as above, for tasks without a result.
        /// </summary>
        public static async Task TaskWhenAll_Safe(IEnumerable<Task> TaskArray)
        {
            try
            {
                await Task.WhenAll(TaskArray);
            }
            catch (AggregateException aex)
            {
                AggregateException exs = aex.Flatten();
                GenFunc.WriteConsoleMsg("Following errors occurred:");
                foreach (Exception ex in exs.InnerExceptions)
                {
                    GenFunc.WriteConsoleMsg("     " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Xamarin.Forms.DependencyService.Get<IDependencyService>().WriteLogError(ex);
            }
        }


        /// <summary>
        /// Returns true only if every task completes without throwing or being canceled. The bool
        /// values the tasks produce are not inspected, so a task returning false still counts as
        /// success.
        /// </summary>
        public static async Task<bool> TaskWhenAll_Safe_Result(IEnumerable<Task<bool>> TaskArray)
        {
            try
            {
                await Task.WhenAll(TaskArray);
                return true;
            }
            catch (AggregateException aex)
            {
                AggregateException exs = aex.Flatten();
                GenFunc.WriteConsoleMsg("Following errors occurred:");
                foreach (Exception ex in exs.InnerExceptions)
                {
                    GenFunc.WriteConsoleMsg("     " + ex.Message);
                }
                return false;
            }
            catch (Exception ex)
            {
                Xamarin.Forms.DependencyService.Get<IDependencyService>().WriteLogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Awaits an already started task and shows a toast with ErrMsg when the task returns false
        /// or throws. For an exception, its message is appended with any "TCPCmd Error: " prefix
        /// removed: ErrMsg "Save failed" with the exception "TCPCmd Error: no reply" shows "Save
        /// failed. no reply". A false result shows ErrMsg followed by ". ".
        /// </summary>
        public static async Task<bool> RunFuncShowErrors(Task<bool> funcAction, string ErrMsg)
        {
            bool bOK = false;
            string ErrDetail = "";
            try
            {
                bOK = await funcAction;
            }
            catch (Exception ex)
            {
                ErrDetail = ex.Message.Replace("TCPCmd Error: ", "");
            }

            if (bOK == false)
            {
                Valmezo.Helpers.Config.ShowToast(ErrMsg + ". " + ErrDetail);
            }

            return bOK;
        }
    }
}
