/*
 * Lets the user choose a destination in a save dialog, then gets the bytes from a caller-supplied
 * async delegate and writes them to that path. The delegate runs only after the dialog is
 * confirmed, so cancelling skips all data work. Null or empty data shows a warning and writes
 * nothing. A successful write offers to show the file in Explorer. Any failure shows an error box
 * with the configured message and is then rethrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Tuner.Utils
{
    class DownloadManager
    {
        private readonly FetchDataDelegate _fetchData;

        public DownloadManager(FetchDataDelegate fetchData)
        {
            // The delegate is required up front, so SaveAsync never has to check it.
            _fetchData = fetchData ?? throw new ArgumentNullException(nameof(fetchData));
        }

        public async Task SaveAsync(SaveOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));

            var saveFileDialog = new SaveFileDialog
            {
                Filter = options.Filter,
                DefaultExt = options.DefaultExtension,
                FileName = options.DefaultFileName,
                Title = options.Title
            };

            // ShowDialog returns a nullable bool, and a null or false result both count as a
            // cancel.
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                byte[] data = await _fetchData();

                if (data == null || data.Length == 0)
                {
                    MessageBox.Show("No data available to report.", "Warning", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                File.WriteAllBytes(saveFileDialog.FileName, data);

                var result = MessageBox.Show(options.SuccessMessage, "Success", 
                    MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // The path is quoted so that paths with spaces survive, and /select opens the
                    // folder with the file highlighted.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{saveFileDialog.FileName}\"");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{options.ErrorMessage}: {ex.Message}", "Error",     MessageBoxButton.OK, MessageBoxImage.Error);
                // A bare throw keeps the original stack trace, so a caller awaiting the task still
                // sees the failure after the message box.
                throw;
            }
        }

        /// <summary>
        /// The defaults describe a generic text file; Filter uses the dialog's "label|pattern"
        /// pairs.
        /// </summary>
        public class SaveOptions
        {
            public string Title { get; set; } = "Save File As";
            public string DefaultFileName { get; set; } = "document";
            public string DefaultExtension { get; set; } = ".txt";
            public string Filter { get; set; } = "All files (*.*)|*.*";
            public string SuccessMessage { get; set; } = "File saved successfully! Would you like to open the file location?";
            public string ErrorMessage { get; set; } = "Error saving file";
        }
        
        // Delegate for async data fetching
        public delegate Task<byte[]> FetchDataDelegate();
    }
}
