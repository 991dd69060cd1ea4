/*
 * Routes log messages to Unity's Debug log when a UnityEngine assembly is loaded, and otherwise to
 * the console with an [INFO], [WARNING] or [ERROR] prefix. The check runs once, when the single
 * static instance is built, so the choice holds for the life of the process.
 */
using System;
using System.Linq;

namespace SelneTor.MyoArmbandAPI.Manager
{
    public class MessageLogHandler
    {
        private static MessageLogHandler instance = new MessageLogHandler();

        private bool _isRunningInUnity;

        private MessageLogHandler()
        {
            // Only assemblies already loaded at this moment count; one loaded later doesn't change
            // the result.
            this._isRunningInUnity = AppDomain.CurrentDomain.GetAssemblies().Any(a => a.FullName.StartsWith("UnityEngine"));
        }


        public static void info(string message)
        {
            if(instance._isRunningInUnity)
            {
                UnityEngine.Debug.Log(message);
            } 
            else
            {
                Console.WriteLine("[INFO] " + message);
            }
        }

        public static void warn(string message)
        {
            if(instance._isRunningInUnity)
            {
                UnityEngine.Debug.LogWarning(message);
            } 
            else
            {
                Console.WriteLine("[WARNING] " + message);
            }
        }

        public static void error(System.Exception ex)
        {
            if(instance._isRunningInUnity)
            {
                UnityEngine.Debug.LogError(ex);
            } 
            else
            {
                // Outside Unity the exception goes through the string overload, so it gets the
                // [ERROR] prefix and the full ToString text.
                error(ex.ToString());
            }
        }

        public static void error(string message)
        {
            if(instance._isRunningInUnity)
            {
                UnityEngine.Debug.LogError(message);
            }
            else
            {
                Console.WriteLine("[ERROR] " + message);
            }
        }
    }
}
