/*
 * Collects local .exe files into a list, reads each file's version resource, signing certificate
 * and AppLocker hash, and posts the list as JSON to the AppLocker API using the settings that
 * LoginWindow verified. Files arrive by drag and drop or through a file dialog, and every route
 * ends in AddAppAsync. That method checks the file, builds an AppInfo on a worker thread, and
 * appends it both to appList and to AppListBox, whose items carry the same AppInfo in Tag.
 * SendApps_Click maps appList into an AppSubmissionRequest, blanking most fields in JIT mode, then
 * serializes the request with DataContractJsonSerializer and posts it with Basic authentication.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AppInfoRelay.Properties;
using Microsoft.Win32;

namespace AppInfoRelay
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These are the settings handed over by LoginWindow after a successful probe; they are
        /// reused for every submission and to refill the login form when the user goes back.
        /// </summary>
        private readonly string apiKey;
        private readonly string username;
        private readonly string password;
        private readonly string customerID;
        private readonly string endpointUrl;
        /// <summary>
        /// Kept in step with AppListBox.Items: AddAppAsync appends to both and RemoveApp_Click
        /// removes from both, so the two share one order.
        /// </summary>
        private readonly List<AppInfo> appList = new List<AppInfo>();

        public MainWindow(string apiKey, string username, string password, string customerID, string endpointUrl)
        {
            InitializeComponent();
            this.apiKey = apiKey;
            this.username = username;
            this.password = password;
            this.customerID = customerID;
            this.endpointUrl = endpointUrl;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // The object initializer fills the new window's controls, so the login form reopens
            // already populated; the URL here already carries the scheme added during login.
            var loginWindow = new LoginWindow
            {
                ApiKeyTextBox = { Text = this.apiKey },
                UsernameTextBox = { Text = this.username },
                PasswordBox = { Password = this.password },
                CustomerIDTextBox = { Text = this.customerID },
                UrlTextBox = { Text = this.endpointUrl }
            };
            loginWindow.Show();
            this.Close();
        }

        /// <summary>
        /// Non-exe entries are reported and skipped one at a time while the remaining files are
        /// still added; each add is awaited, so files are processed in the order they were dropped.
        /// </summary>
        private async void Border_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (var filePath in files)
                    {
                        if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show("Shortcuts (.lnk) are not allowed. Only actual .exe files can be added.", "Blocked", MessageBoxButton.OK, MessageBoxImage.Warning);
                            continue;
                        }

                        await AddAppAsync(filePath);
                    }
                }
            }
        }

        private void Border_DragOver(object sender, DragEventArgs e)
        {
            // Just validate and set effects
            ValidateDragDrop(e);
        }

        private void Border_DragEnter(object sender, DragEventArgs e)
        {
            // Just validate and set effects
            ValidateDragDrop(e);
        }

        private void Border_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Validate and set effects for preview drag enter
            ValidateDragDrop(e);
        }

        private void Border_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Validate and set effects for preview drag over
            ValidateDragDrop(e);
        }

        /// <summary>
        /// Shows the copy cursor only when every dropped path ends in .exe, compared
        /// case-insensitively; an empty list, or a single .lnk among several executables, shows
        /// no-drop for the whole drag. Setting Handled keeps the effect chosen here.
        /// </summary>
        private void ValidateDragDrop(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null && files.Length > 0 && files.All(f => string.Equals(Path.GetExtension(f), ".exe", StringComparison.OrdinalIgnoreCase)))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs the same per-file loop as Border_Drop, but its message names the rejected file.
        /// </summary>
        private async void Border_PreviewDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
            {
                return;
            }

            foreach (var filePath in files)
            {
                // Strict validation - only allow .exe files
                if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show($"Only physical .exe files are allowed. '{System.IO.Path.GetFileName(filePath)}' is not a valid executable.", "Invalid File Type", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }

                await AddAppAsync(filePath);
            }
        }

        private async void AddApp_Click(object sender, RoutedEventArgs e)
        {
            // With DereferenceLinks off, the dialog returns a selected shortcut's own path instead
            // of its target, so a .lnk fails the extension check below rather than resolving to an
            // exe.
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Executable Files (*.exe)|*.exe",
                DereferenceLinks = false
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string filePath = openFileDialog.FileName;

                // Additional safety check
                if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Shortcuts (.lnk) and other non-executable files are not allowed. Please select an actual .exe file.", "Invalid File Type", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await AddAppAsync(filePath);
            }
        }

        /// <summary>
        /// All add paths share this method. The checks run from cheapest to most costly: extension,
        /// then existence, then a case-insensitive path match against appList, so "C:\Tools\A.exe"
        /// and "c:\tools\a.exe" count as the same app.
        /// </summary>
        private async Task AddAppAsync(string filePath)
        {
            // Strict validation - only allow .exe files
            if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show("Only .exe files are supported. Shortcuts and other file types cannot be added.", "Invalid File", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check if file exists
            if (!File.Exists(filePath))
            {
                MessageBox.Show("The selected file no longer exists.", "File Missing", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Check if app is already added
            if (appList.Any(app => string.Equals(app.FilePath, filePath, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("This app has already been added!", "Duplicate App", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // BuildAppInfo reads the file and runs PowerShell, so it runs on the thread pool;
                // the await resumes on the UI thread, where both collections are updated. If
                // BuildAppInfo throws, neither collection changes.
                var appInfo = await Task.Run(() => BuildAppInfo(filePath));
                appList.Add(appInfo);
                var listBoxItem = CreateListBoxItem(appInfo);
                AppListBox.Items.Add(listBoxItem);
            }
            catch (Exception ex)
            {
                // Errors shown here include PowerShell error records and a missing hash result,
                // both raised by BuildAppInfo.
                MessageBox.Show("Failed to add app '" + System.IO.Path.GetFileName(filePath) + "'." + Environment.NewLine + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void SendApps_Click(object sender, RoutedEventArgs e)
        {
            // An empty list returns before the button is disabled, so there is nothing to enable
            // again.
            if (!appList.Any())
            {
                MessageBox.Show("Please add at least one application before sending.", "No Applications", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Button button = sender as Button;
            if (button != null)
            {
                button.IsEnabled = false;
            }

            try
            {
            // In JIT mode, only AppName, FileName and FileDescription carry data: the other text
            // fields are blanked, ProductVersion becomes "All" and IsScript is false. Otherwise
            // fields are copied as stored, with FileLocalPath falling back to FilePath when it is
            // null. SignerInfo is sent empty in both modes.
            var requestPayload = new AppSubmissionRequest
                {
                    ApiKey = apiKey,
                    Username = username,
                    Password = password,
                    CustomerId = customerID,
                    IsJitApps = JitAppsRadio.IsChecked == true,
            Applications = appList.Select(app => new AppSubmissionApplication
            {
                AppName = app.AppName,
                FilePath = (JitAppsRadio.IsChecked == true) ? string.Empty : app.FilePath,
                FileLocalPath = (JitAppsRadio.IsChecked == true) ? string.Empty : (app.FileLocalPath ?? app.FilePath),
                FileName = GetDisplayFileName(app.FileName, app.FilePath),
                FileDescription = GetFileDescription(app.FileDescription, app.FileName, app.InternalName, app.ProductName),
                ProductName = (JitAppsRadio.IsChecked == true) ? string.Empty : app.ProductName,
                ProductVersion = (JitAppsRadio.IsChecked == true) ? "All" : app.ProductVersion,
                CompanyName = (JitAppsRadio.IsChecked == true) ? string.Empty : app.CompanyName,
                InternalName = (JitAppsRadio.IsChecked == true) ? string.Empty : app.InternalName,
                Extension = (JitAppsRadio.IsChecked == true) ? string.Empty : app.Extension,
                IsScript = (JitAppsRadio.IsChecked == true) ? false : app.IsScript,
                ScriptContent = (JitAppsRadio.IsChecked == true) ? string.Empty : app.ScriptContent,
                Thumbprint = (JitAppsRadio.IsChecked == true) ? string.Empty : app.Thumbprint,
                Issuer = (JitAppsRadio.IsChecked == true) ? string.Empty : app.Issuer,
                Subject = (JitAppsRadio.IsChecked == true) ? string.Empty : app.Subject,
                HashType = (JitAppsRadio.IsChecked == true) ? string.Empty : app.HashType,
                HashDataString = (JitAppsRadio.IsChecked == true) ? string.Empty : app.HashDataString,
                SourceFileName = (JitAppsRadio.IsChecked == true) ? string.Empty : app.SourceFileName,
                Version = (JitAppsRadio.IsChecked == true) ? string.Empty : app.Version,
                SignerInfo = string.Empty
            }).ToList()
                };

                string requestJson = SerializeRequest(requestPayload);

                using (var httpClient = new HttpClient())
                {
                    // The 30-second timeout surfaces as a TaskCanceledException, which the general
                    // catch below reports.
                    httpClient.Timeout = TimeSpan.FromSeconds(30);

                    // Uses the same Basic scheme as the login probe, with the trimmed username
                    // stored from login.
                    string encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(this.username + ":" + this.password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encoded);
                    httpClient.DefaultRequestHeaders.Add("ApiKey", apiKey);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                    string endpoint = (this.endpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                                       this.endpointUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                        ? this.endpointUrl
                        : "https://" + this.endpointUrl;
                    string apiUrl = endpoint.TrimEnd('/');
                    if (!apiUrl.EndsWith("/api/CustMngAppLocker", StringComparison.OrdinalIgnoreCase)) apiUrl += "/api/CustMngAppLocker";

                    using (HttpResponseMessage response = await httpClient.PostAsync(apiUrl, content))
                    {
                        // The body is read before the status check so that a failure message can
                        // show what the server returned.
                        string responseBody = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            MessageBox.Show("Applications sent successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show("Failed to send applications." + Environment.NewLine + (int)response.StatusCode + " " + response.ReasonPhrase + Environment.NewLine + responseBody, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to send applications." + Environment.NewLine + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This await chain has no ConfigureAwait(false), so finally runs on the UI thread
                // and can touch the button directly.
                if (button != null)
                {
                    button.IsEnabled = true;
                }
            }
        }

        private void RemoveApp_Click(object sender, RoutedEventArgs e)
        {
            if (AppListBox.SelectedItem is ListBoxItem selectedItem)
            {
                // Removal goes by the AppInfo stored in Tag. The index fallback is used only when
                // Tag does not lead to a listed AppInfo, and it relies on appList and the ListBox
                // sharing the same order.
                var appInfo = selectedItem.Tag as AppInfo;
                if (appInfo != null && appList.Contains(appInfo))
                {
                    appList.Remove(appInfo);
                }
                else
                {
                    int index = AppListBox.Items.IndexOf(selectedItem);
                    if (index >= 0 && index < appList.Count)
                    {
                        appList.RemoveAt(index);
                    }
                }

                // The row is removed from the ListBox in both branches, even when nothing in
                // appList matched.
                AppListBox.Items.Remove(selectedItem);
            }
            else
            {
                MessageBox.Show("Please select an app to remove.");
            }
        }

        private string GetAppName(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>
        /// Returns the first non-blank value among the description, the file name without its
        /// extension, the product name and the internal name; for example, a blank description with
        /// FileName "setup.exe" gives "setup". Product name is tried before internal name, whatever
        /// the parameter order.
        /// </summary>
        private string GetFileDescription(string fileDescription, string fileName, string internalName, string productName)
        {
            if (!string.IsNullOrWhiteSpace(fileDescription))
            {
                return fileDescription;
            }

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return System.IO.Path.GetFileNameWithoutExtension(fileName);
            }

            if (!string.IsNullOrWhiteSpace(productName))
            {
                return productName;
            }

            if (!string.IsNullOrWhiteSpace(internalName))
            {
                return internalName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers the version resource's OriginalFilename, so a copy renamed to "tool_old.exe"
        /// still reports "setup.exe" when that name is recorded. Next come the name from the path,
        /// then the info's internal and product names; the null-conditional reads let info be
        /// omitted.
        /// </summary>
        private static string GetDisplayFileName(string originalName, string filePath, FileVersionInfo info = null)
        {
            if (!string.IsNullOrWhiteSpace(originalName))
            {
                return originalName;
            }

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                return Path.GetFileName(filePath);
            }

            if (!string.IsNullOrWhiteSpace(info?.InternalName))
            {
                return info.InternalName;
            }

            if (!string.IsNullOrWhiteSpace(info?.ProductName))
            {
                return info.ProductName;
            }

            return string.Empty;
        }

        private BitmapSource GetAppIcon(string filePath)
        {
            try
            {
                // Any failure while extracting or converting the icon returns null, and
                // CreateListBoxItem then leaves the icon out.
                using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath))
                {
                    if (icon == null) return null;
                    using (var bmp = icon.ToBitmap())
                    {
                        var hBitmap = bmp.GetHbitmap();
                        return BitmapHelper.ToBitmapSource(hBitmap);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private ListBoxItem CreateListBoxItem(AppInfo appInfo)
        {
            // Tag ties the row to its AppInfo for RemoveApp_Click, and the tooltip shows the full
            // path.
            var listBoxItem = new ListBoxItem
            {
                Tag = appInfo,
                ToolTip = appInfo.FilePath
            };

            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };

            var icon = GetAppIcon(appInfo.FilePath);
            if (icon != null)
            {
                var image = new Image
                {
                    Source = icon,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(5, 5, 0, 5)
                };
                stackPanel.Children.Add(image);
            }

            // Show display name if set, otherwise the file name
            var textBlockAppName = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(appInfo.AppName) ? System.IO.Path.GetFileName(appInfo.FilePath) : appInfo.AppName,
                Margin = new Thickness(5, 5, 0, 5)
            };
            stackPanel.Children.Add(textBlockAppName);

            // The version suffix appears only when the version resource had a FileVersion; a row
            // then reads, for example, "notepad (10.0.1)".
            if (!string.IsNullOrWhiteSpace(appInfo.Version))
            {
                var textBlockVersion = new TextBlock
                {
                    Text = $" ({appInfo.Version})",
                    Margin = new Thickness(2, 5, 5, 5)
                };
                stackPanel.Children.Add(textBlockVersion);
            }

            listBoxItem.Content = stackPanel;
            return listBoxItem;
        }

        /// <summary>
        /// Runs on a thread pool thread from AddAppAsync, so it touches no UI. Each text field
        /// starts empty and is then filled from the version resource, the signing certificate and
        /// AppLocker, in that order. When the AppLocker step reports errors or returns no hash it
        /// throws, and that aborts the add.
        /// </summary>
        private AppInfo BuildAppInfo(string filePath)
        {
            string extension = Path.GetExtension(filePath) ?? string.Empty;
            string appName = GetAppName(filePath);
            var appInfo = new AppInfo
            {
                FilePath = filePath,
                FileLocalPath = filePath,
                Extension = extension,
                AppName = appName,
                FileName = System.IO.Path.GetFileName(filePath),
                ScriptContent = string.Empty,
                FileDescription = string.Empty,
                ProductName = string.Empty,
                ProductVersion = string.Empty,
                CompanyName = string.Empty,
                InternalName = string.Empty,
                Thumbprint = string.Empty,
                Issuer = string.Empty,
                Subject = string.Empty,
                Version = string.Empty
            };

            FileVersionInfo info = FileVersionInfo.GetVersionInfo(filePath);
            if (info != null)
            {
                appInfo.FileName = GetDisplayFileName(info.OriginalFilename, filePath, info);
                // ProductVersion takes the file version rather than the product version string,
                // and Version copies it for display in the list.
                appInfo.ProductVersion = info.FileVersion ?? string.Empty;
                appInfo.ProductName = info.ProductName ?? string.Empty;
                appInfo.FileDescription = info.FileDescription ?? string.Empty;
                appInfo.CompanyName = info.CompanyName ?? string.Empty;
                appInfo.InternalName = info.InternalName ?? string.Empty;
                appInfo.Version = appInfo.ProductVersion;
            }

            // Best-effort signing certificate: executables without an embedded signature
            // simply leave these blank - a missing certificate must never block the add.
            X509Certificate2 cert = TryGetFileCertificate(filePath);
            // A null certificate leaves Thumbprint, Issuer and Subject as the empty strings set
            // above.
            if (cert != null)
            {
                appInfo.Thumbprint = cert.Thumbprint ?? string.Empty;
                appInfo.Issuer = cert.Issuer ?? string.Empty;
                appInfo.Subject = cert.Subject ?? string.Empty;
            }

            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddCommand("Get-AppLockerFileInformation");
                ps.AddParameter("Path", filePath);
                ps.AddCommand("Select-Object");
                ps.AddParameter("ExpandProperty", "Hash");

                Collection<PSObject> results = ps.Invoke();

                // Any error record fails the whole add, even when results were also returned; the
                // messages are joined one per line for the error dialog.
                if (ps.Streams.Error != null && ps.Streams.Error.Count > 0)
                {
                    throw new InvalidOperationException(string.Join(Environment.NewLine, ps.Streams.Error.Select(error => error.ToString())));
                }

                PSObject hashResult = results.FirstOrDefault();
                if (hashResult == null)
                {
                    throw new InvalidOperationException("No AppLocker hash information returned.");
                }

                // Members are read by name from the PowerShell object. A missing member leaves
                // HashType or HashDataString null, while SourceFileName falls back to the display
                // file name.
                appInfo.HashType = hashResult.Members["HashType"]?.Value?.ToString();
                appInfo.HashDataString = hashResult.Members["HashDataString"]?.Value?.ToString();
                appInfo.SourceFileName = hashResult.Members["SourceFileName"]?.Value?.ToString() ?? appInfo.FileName;
            }

            return appInfo;
        }

        /// <summary>
        /// Reads the signer certificate embedded in the file. Unsigned or unreadable files throw
        /// one of the filtered exception types and yield null; any other exception type propagates
        /// to AddAppAsync.
        /// </summary>
        private static X509Certificate2 TryGetFileCertificate(string filePath)
        {
            try
            {
                X509Certificate basicCert = X509Certificate.CreateFromSignedFile(filePath);
                // Wrapping the certificate in X509Certificate2 exposes the Thumbprint property
                // that BuildAppInfo reads.
                return new X509Certificate2(basicCert);
            }
            catch (Exception ex) when (ex is IOException || ex is System.Security.SecurityException || ex is System.Security.Cryptography.CryptographicException || ex is ArgumentException)
            {
                return null;
            }
        }

        private string SerializeRequest(AppSubmissionRequest request)
        {
            var serializer = new DataContractJsonSerializer(typeof(AppSubmissionRequest));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, request);
                // The serializer writes UTF-8 into the memory stream. The position is reset to
                // zero because the reader would otherwise start at the end and return an empty
                // string.
                stream.Position = 0;

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
