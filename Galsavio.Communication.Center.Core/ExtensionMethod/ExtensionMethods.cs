/*
 * String helpers: one groups a 25-character key into five dash-separated blocks, one checks email
 * shape, and three parse and validate integers using -1 as the failure value. A dispatcher helper
 * runs an action on a WPF object's own thread. IsInt and ValidateIntAsTimeout both depend on
 * ConvertToInt's -1 sentinel.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace Galsavio.Communication.Center.Core.ExtensionMethod
{
    public static class ExtensionMethods
    {
        public static string SplitString(this string value)
        {
            string newString = "";
            // Any other length returns an empty string. For "ABCDEFGHIJKLMNOPQRSTUVWXY" the dash
            // goes in before characters 5, 10, 15 and 20, giving "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY"
            // with no trailing dash.
            if (value.Length == 25)
            {
                int count = 0;
                for (int i = 0; i < 25; i++)
                {
                    if (count == 5)
                    {
                        newString += "-";
                        count = 0;
                    }
                    newString = newString + value[i];
                    count++;
                }
            }
            return newString;
        }

        public static bool IsValidEmail(this string email)
        {
            Regex reg = new Regex(@"\w+([-+,']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*");
            // The pattern is unanchored, so it only has to appear somewhere in the string.
            return reg.Match(email).Success;
        }

        public static bool IsInt(this string value)
        {
            // Because -1 is the failure value, the input "-1" is reported as not an int.
            return !(value.ConvertToInt() == -1);
        }

        public static bool ValidateIntAsTimeout(this string value)
        {
            if (value.IsInt())
            {
                int seconds = value.ConvertToInt();
                // The bound of int.MaxValue / 1000 (2147483) keeps seconds * 1000 within int
                // range.
                if (seconds >= 0 && seconds < (int.MaxValue / 1000))
                {
                    return true;
                }
            }
            return false;
        }

        public static int ConvertToInt(this string value)
        {
            int result = -1;
            if (int.TryParse(value, out result))
            {
                return result;
            }
            return -1;
        }

        public static void InvokeIfRequired(this DispatcherObject control, Action methodCall, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if(control == null || control.Dispatcher == null)
            {
                // With no object or dispatcher, the action runs directly on the calling thread.
                methodCall.Invoke();
                return;
            }

            if (control.Dispatcher.Thread != Thread.CurrentThread)
            {
                // Dispatcher.Invoke blocks until the action has finished on the dispatcher's
                // thread.
                control.Dispatcher.Invoke(priority, methodCall);
            }
            else
            {
                methodCall.Invoke();
            }
        }
    }
}
