/*
 * Verifies the AppLocker API settings typed into the login form by sending one authenticated GET
 * to the endpoint, and opens MainWindow with those settings only when the server answers with a
 * success status. Login checks and normalizes the URL on the UI thread, then builds an HttpClient
 * with Basic credentials and the ApiKey and CustomerId headers, and awaits the probe. Every window
 * and message box call after that await goes through Dispatcher.Invoke. The password handlers swap
 * between a masked box and a plain text box, and Exit ends the application.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AppInfoRelay
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The sender's button stays disabled for the whole attempt and is enabled again on every
        /// exit path: directly on the early returns, and through the finally block once the request
        /// has run.
        /// </summary>
        private async void Login(object sender, RoutedEventArgs e)
        {
            string urlString = UrlTextBox.Text;
            string apiKey = ApiKeyTextBox.Text;
            string username = UsernameTextBox.Text;
            string password = PasswordBox.Password;
            string customerID = CustomerIDTextBox.Text;
            Button button = sender as Button;
            if (button != null) button.IsEnabled = false;

            // Client-side input validation. Without this, an empty URL would
            // build a relative URI and surface as an obscure
            // "A task was canceled" message instead of a useful error.
            if (string.IsNullOrWhiteSpace(urlString))
            {
                MessageBox.Show("Please enter the AppLocker API URL (e.g. https://example.com/api/CustMngAppLocker).", "Missing URL", MessageBoxButton.OK, MessageBoxImage.Hand);
                if (button != null) button.IsEnabled = true;
                return;
            }

            string endpointUrl = urlString;
            if (!endpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !endpointUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                endpointUrl = "https://" + endpointUrl;
            }

            Uri baseUri;
            // An absolute URI plus the scheme check rejects anything that is not an http or https
            // address; baseUri serves only this check, and the rest of the method keeps using
            // endpointUrl.
            if (!Uri.TryCreate(endpointUrl, UriKind.Absolute, out baseUri) ||
                (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
            {
                MessageBox.Show("The AppLocker API URL is not a valid http(s) address.", "Invalid URL", MessageBoxButton.OK, MessageBoxImage.Hand);
                if (button != null) button.IsEnabled = true;
                return;
            }

            // Send a lightweight GET probe to the AppLocker endpoint using Basic Auth
            // and the user-supplied ApiKey header. Only a success response means the
            // credentials/key were accepted; a 401/403 and connectivity failures (network,
            // timeout, DNS) leave us on the login screen.
            try
            {
                using (var client = new HttpClient())
                {
                    // HttpClient reports its own timeout as a TaskCanceledException, so after 20
                    // seconds the first catch below shows the timeout message.
                    client.Timeout = TimeSpan.FromSeconds(20);

                    // Only the segment after the first slash is kept, so "CORP/jdoe" sends "jdoe"
                    // and "a/b/c" sends "b"; MainWindow also receives this trimmed name.
                    if (username.Contains("/"))
                    {
                        username = username.Split('/')[1];
                    }

                    // The credentials are user:password encoded as ASCII and then Base64; any
                    // non-ASCII character becomes '?' before encoding.
                    string basicAuth = Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", basicAuth);
                    client.DefaultRequestHeaders.Add("ApiKey", apiKey);
                    client.DefaultRequestHeaders.Add("CustomerId", customerID);
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    string probeUrl = endpointUrl.TrimEnd('/');
                    if (!probeUrl.EndsWith("/api/CustMngAppLocker", StringComparison.OrdinalIgnoreCase)) probeUrl += "/api/CustMngAppLocker";

                    // ConfigureAwait(false) lets the continuation run off the UI thread, which is
                    // why the branches and catches below marshal back through the Dispatcher.
                    using (HttpResponseMessage response = await client.GetAsync(probeUrl).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                // MainWindow receives endpointUrl with its scheme added but
                                // without the probe path.
                                var mainWindow = new MainWindow(apiKey, username, password, customerID, endpointUrl);
                                mainWindow.Show();
                                Close();
                            }));
                        }
                        else
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                MessageBox.Show($"Login verification failed with HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }));
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Timeouts land here; the order of the catches matters, because a
                // TaskCanceledException would otherwise fall into the general Exception handler.
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("The login request timed out. Verify the URL and that this machine can reach it.", "Login Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
            catch (HttpRequestException ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Login verification failed with a network error." + Environment.NewLine + ex.Message, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Login verification failed." + Environment.NewLine + ex.Message, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
            finally
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    if (button != null) button.IsEnabled = true;
                }));
            }
        }

        private void ShowPassword(object sender, RoutedEventArgs e)
        {
            // Copies the masked value into the plain box before swapping visibility, so the
            // revealed text matches what was typed.
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordTextBox.Visibility = Visibility.Visible;
        }

        private void HidePassword(object sender, RoutedEventArgs e)
        {
            // Copies the plain text back, so edits made while the password was visible are what
            // Login later reads from PasswordBox.
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordTextBox.Visibility = Visibility.Collapsed;
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            // Shutdown ends the whole application, not just this window.
            Application.Current.Shutdown();
        }
    }
}
