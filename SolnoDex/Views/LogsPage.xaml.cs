/*
 * Displays one day's log file in a read-only ScintillaNET editor and packs the logs for a range of
 * days into a zip archive. The constructor sets a dark default style, copies it to all styles,
 * then colours the C++ lexer's token styles, so log text is highlighted as if it were C++. Both
 * handlers find files through Utils.GetLogFile, which gives the log path for a date, and skip days
 * whose file does not exist.
 */
using Microsoft.Win32;
using ScintillaNET;
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Style = ScintillaNET.Style;

namespace SolnoDex.Views
{
    /// <summary>
    /// Interaction logic for LogsPage.xaml
    /// </summary>
    public partial class LogsPage : Page
    {
        public LogsPage()
        {
            InitializeComponent();
            // StyleClearAll copies the Default style to every other style, so font, size and base
            // colours must be set before it and token colours after it.
            scLog.StyleResetDefault();
            scLog.Styles[ScintillaNET.Style.Default].Font = "Roboto";
            scLog.Styles[ScintillaNET.Style.Default].Size = 10;
            scLog.Styles[ScintillaNET.Style.Default].BackColor = IntToColor(0x333C4D);
            scLog.Styles[ScintillaNET.Style.Default].ForeColor = Color.White;
            scLog.StyleClearAll();
            scLog.Styles[ScintillaNET.Style.Cpp.Identifier].ForeColor = IntToColor(0xD0DAE2);
            scLog.Styles[ScintillaNET.Style.Cpp.Comment].ForeColor = IntToColor(0xBD758B);
            // The shift form builds the same packed RGB value as a hex literal: 0x40<<16 | 0xBF<<8
            // | 0x57 is 0x40BF57.
            scLog.Styles[ScintillaNET.Style.Cpp.CommentLine].ForeColor = IntToColor(0x40<<16 | 0xBF<<8 | 0x57);
            scLog.Styles[ScintillaNET.Style.Cpp.CommentDoc].ForeColor = IntToColor(0x2F<<16 | 0xAE<<8 | 0x35);
            scLog.Styles[ScintillaNET.Style.Cpp.Number].ForeColor = IntToColor(0xFFFF00);
            scLog.Styles[ScintillaNET.Style.Cpp.String].ForeColor = IntToColor(0xFFFF00);
            scLog.Styles[ScintillaNET.Style.Cpp.Character].ForeColor = IntToColor(0xE95454);
            scLog.Styles[ScintillaNET.Style.Cpp.Preprocessor].ForeColor = IntToColor(0x8AAFEE);
            scLog.Styles[ScintillaNET.Style.Cpp.Operator].ForeColor = IntToColor(0xE0E0E0);
            scLog.Styles[ScintillaNET.Style.Cpp.Regex].ForeColor = IntToColor(0xff00ff);
            scLog.Styles[ScintillaNET.Style.Cpp.CommentLineDoc].ForeColor = IntToColor(0x77A7DB);
            scLog.Styles[ScintillaNET.Style.Cpp.Word].ForeColor = IntToColor(0x48<<16 | 0xA8<<8 | 0xEE);
            scLog.Styles[ScintillaNET.Style.Cpp.Word2].ForeColor = IntToColor(0xF98906);
            scLog.Styles[ScintillaNET.Style.Cpp.CommentDocKeyword].ForeColor = IntToColor(0xB3D991);
            scLog.Styles[ScintillaNET.Style.Cpp.CommentDocKeywordError].ForeColor = IntToColor(0xFF0000);
            scLog.Styles[ScintillaNET.Style.Cpp.GlobalClass].ForeColor = IntToColor(0x48A8EE);
            // Setting the Cpp lexer makes Scintilla apply the Cpp styles set above.
            scLog.Lexer = Lexer.Cpp;
        }
        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque colour. Each byte cast keeps the low eight bits of its
        /// shift, so 0x333C4D gives red 0x33, green 0x3C and blue 0x4D, and any bits above the low
        /// 24 are ignored.
        /// </summary>
        private Color IntToColor(int rgb)
        {
            return Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Clears the view first so a date with no log shows blank, not the previous day.
            // Read-only has to be switched off while the text is changed and turned back on
            // afterwards.
            scLog.ReadOnly = false;
            scLog.Text = "";
            if(dtpLogDate.SelectedDate.HasValue)
            {
                // With no selected date or no file for that day, the editor stays empty.
                string file = Utils.GetLogFile(dtpLogDate.SelectedDate.Value);
                if (File.Exists(file))
                {
                    scLog.Text = File.ReadAllText(file, Encoding.Default);
                }
            }
            scLog.ReadOnly = true;
        }

        /// <summary>
        /// Copies the existing logs for every day from the start date through the end date into a
        /// temporary folder. It then zips that folder to the chosen path, shows the archive in
        /// Explorer and removes the folder.
        /// </summary>
        private void CreateArchive(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both dates are required; otherwise nothing happens.
                if (!dtpLogDateStart.SelectedDate.HasValue || !dtpLogDateEnd.SelectedDate.HasValue)
                {
                    return;
                }
                // The default file name is the end date as six digits: day, month and two-digit
                // year.
                var sfd = new SaveFileDialog()
                {
                    Filter = "Zip-archive files (*.zip)|*.zip",
                    FileName = dtpLogDateEnd.SelectedDate.Value.ToString("ddMMyy") + ".zip"
                };
                if (sfd.ShowDialog() == true)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    string logsTempFolder = Utils.GetAppDataDir() + @"zip\";
                    // The folder is deleted after zipping and rebuilt on each run, so the archive
                    // holds only this range's logs. If a copy fails, the files already copied stay
                    // behind and go into the next archive; a day copied again overwrites its file.
                    Directory.CreateDirectory(logsTempFolder);
                    DateTime curr = dtpLogDateStart.SelectedDate.Value;
                    // The end is cut to midnight and moved one day on, so the loop includes the
                    // end day. A start on day 1 and an end on day 3 copy days 1, 2 and 3. A start
                    // after the end copies nothing.
                    DateTime end = new DateTime(dtpLogDateEnd.SelectedDate.Value.Year, dtpLogDateEnd.SelectedDate.Value.Month, dtpLogDateEnd.SelectedDate.Value.Day);
                    end = end.AddDays(1);
                    while(curr < end)
                    {
                        string file = Utils.GetLogFile(curr);
                        if (File.Exists(file))
                        {
                            File.Copy(file, logsTempFolder + Path.GetFileName(file), true);
                        }
                        curr = curr.AddDays(1);
                    }
                    // CreateFromDirectory throws if the target file exists, so an overwrite
                    // confirmed in the dialog needs the old file removed first.
                    if (File.Exists(sfd.FileName))
                    {
                        File.Delete(sfd.FileName);
                    }
                    // Passing false leaves the folder name out of entry paths, so the log files
                    // sit at the archive root.
                    System.IO.Compression.ZipFile.CreateFromDirectory(logsTempFolder, sfd.FileName, System.IO.Compression.CompressionLevel.Optimal, false);
                    
                    System.Diagnostics.Process.Start("explorer.exe", "/select, " + sfd.FileName);
                    foreach (string file in Directory.GetFiles(logsTempFolder))
                    {
                        File.Delete(file);
                    }
                    Directory.Delete(logsTempFolder);
                }
            }
            finally
            {
                // Restores the cursor on every exit, including the early return and exceptions.
                // Exceptions still propagate, since there is no catch.
                Mouse.OverrideCursor = null;
            }
        }
    }
}
