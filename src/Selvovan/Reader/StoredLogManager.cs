/*
 * Keeps a text log of the current session in the temp folder, with the previous session's log
 * beside it. Init, at startup, deletes the previous file and renames the current one to take its
 * place. Write then appends timestamped lines to a new current file. Every file error is ignored.
 */
using System;
using System.IO;

namespace FensaRix.Selvovan.Reader
{
    public class StoredLogManager
    {
        public static string SirStarterOldFileName
        {
            get { return Path.Combine(Path.GetTempPath(), "lanririx_sirstarter_previous_session.txt"); }
        }

        public static string SirStarterActiveFileName
        {
            get { return Path.Combine(Path.GetTempPath(), "lanririx_sirstarter_current_session.txt"); }
        }

        public static string OldFileName
        {
            get { return Path.Combine(Path.GetTempPath(), "lanririx_sir_previous_session.txt"); }
        }

        public static string ActiveFileName
        {
            get { return Path.Combine(Path.GetTempPath(), "lanririx_sir_current_session.txt"); }
        }

        public static void Init()
        {
            try
            {
                // Deleting first lets the move succeed, because File.Move fails when the target
                // already exists.
                File.Delete(OldFileName);
            }
            catch (Exception)
            {
            }

            try
            {
                File.Move(ActiveFileName, OldFileName);
            }
            catch (Exception)
            {
            }
        }

        public static void Write(string text)
        {
            try
            {
                // The file is opened and closed on each call, so every line is written out before
                // Write returns.
                using (StreamWriter writer = File.AppendText(ActiveFileName))
                {
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
