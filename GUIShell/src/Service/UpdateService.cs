/*
 * Keeps an update-notification view model in step with stored application settings and a JSON
 * notice fetched over HTTP. The constructor loads the model from settings. CheckForUpdates
 * downloads from the configured URL, and when the received id isn't lower than the model's, writes
 * the fields into settings and then copies them back into the model. Failures are logged, and the
 * model keeps its stored values.
 */
using Newtonsoft.Json;
using SharedGUIResources.Log;
using SharedGUIResources.Resources.Localisation;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using System;
using System.Net;

namespace GUIShell.Service {
    internal class UpdateService {
        private readonly UpdateNotificationVM _model;

        public UpdateService(UpdateNotificationVM notificationModel) {
            _model = notificationModel;
            SyncModelFromSettings();
        }

        /// <summary>
        /// Network and parsing exceptions are caught inside UpdateUrlCheck, so this call doesn't
        /// throw for them.
        /// </summary>
        public bool CheckForUpdates() {
            if (UpdateUrlCheck(Properties.Settings.Default.Update_Url)) {
                SyncModelFromSettings();
            }

            return true;
        }

        /// <summary>
        /// Uses the current Windows credentials both for the server and for the system proxy.
        /// </summary>
        private bool UpdateUrlCheck(string url) {
            try {
                using (var client = new WebClient()) {
                    client.UseDefaultCredentials = true;
                    client.Credentials = CredentialCache.DefaultCredentials;
                    client.Proxy = WebRequest.GetSystemWebProxy();
                    client.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    var data = client.DownloadString(url);
                    var model = JsonConvert.DeserializeObject<UpdateNotificationVM>(data);

                    // The comparison is inclusive: with a stored id of 5, a downloaded id of 5
                    // rewrites all fields and returns true, while id 4 is ignored and returns
                    // false.
                    if (model.id >= _model.id) {
                        Properties.Settings.Default.Notifcation_Id = model.id;
                        Properties.Settings.Default.Notifcation_Message = model.message;
                        Properties.Settings.Default.Notifcation_Title = model.title;
                        Properties.Settings.Default.Notifcation_Type = model.type;
                        Properties.Settings.Default.Notifcation_Url = model.url;
                        Properties.Settings.Default.Notifcation_Url_Text = model.urlText;
                        return true;
                    }
                }
            } catch (Exception) {
                // Any exception, including malformed JSON, ends up here, and the exception details
                // aren't written to the log.
                StaticLog.WriteLog(Log.GenerateLogString("Cannot contact the update server"));
            }
            return false;
        }

        private bool FileUpdateCheck() {
            try {
                using (var reader = new System.IO.StreamReader("update.json")) {
                    var json = reader.ReadToEnd();
                    var model = JsonConvert.DeserializeObject<UpdateNotificationVM>(json);

                    if (model.id >= _model.id) {
                        Properties.Settings.Default.Notifcation_Id = model.id;
                        Properties.Settings.Default.Notifcation_Message = model.message;
                        Properties.Settings.Default.Notifcation_Title = model.title;
                        Properties.Settings.Default.Notifcation_Type = model.type;
                        Properties.Settings.Default.Notifcation_Url = model.url;
                        Properties.Settings.Default.Notifcation_Url_Text = model.urlText;
                        return true;
                    }
                }
            } catch (Exception) {
            }
            return false;
        }

        /// <summary>
        /// Overwrites every field from settings, so values written by UpdateUrlCheck reach the
        /// model only through this call.
        /// </summary>
        private void SyncModelFromSettings() {
            _model.id = Properties.Settings.Default.Notifcation_Id;
            _model.type = Properties.Settings.Default.Notifcation_Type;
            _model.message = Properties.Settings.Default.Notifcation_Message;
            _model.title = Properties.Settings.Default.Notifcation_Title;
            _model.url = Properties.Settings.Default.Notifcation_Url;
            _model.urlText = Properties.Settings.Default.Notifcation_Url_Text;
        }
    }
}
