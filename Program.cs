/*
 * Constructs the surface controller, then sleeps in an endless loop to keep the process alive; an
 * exception during construction is logged to a file and ends the program.
 */
using System;
using System.Threading;
using GarravanInterface_XBMCSurfaceController;
using System.IO;

namespace garravan.@interface
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            try
            {
			    new cXBMCSurfaceController();
			    // Main returns only through the catch block.
			    while (true) { Thread.Sleep(100); }
            }
            catch (Exception ex)
            {
                string strPath = @"/home/GarravanInterface/Log/";
                // AppendAllText creates the log file if absent.
                File.AppendAllText(string.Format("{0}Kata.log", strPath), String.Format("from Programm Message {0} Inner: {1}Callstack: {2}{3}", ex.Message, ex.InnerException, ex.StackTrace, Environment.NewLine));
                return;   
            }
         }
    }
}
