/*
 * Posts the assembly's version to an update endpoint, and on a positive reply shows a message box
 * on the UI thread that can open the download link. CheckForUpdatesAsync returns false only when
 * the reply marks an update as important. Network errors, unreadable JSON and non-success replies
 * all return true. The nested models mirror the reply's JSON fields.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;

namespace GHChinese.Core
{
    public class CoreUpdateService
    {
        private const string UPDATE_CHECK_URL = "https://www.dict-service.example/api/update-api.php?act=check_update";

        /// <summary>
        /// Outcomes: an important update shows the message and returns false; an optional update
        /// shows it and returns true; no update, success false, a non-success status or any
        /// exception returns true. A success reply with null data throws inside the try, so it also
        /// returns true.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync()
        {
            try
            {
                string currentVersion = GetCurrentVersion();
                
                using (var client = new System.Net.Http.HttpClient())
                {
                    // The body is JSON carrying the version string, a fixed platform and a fixed
                    // app name, and the URL passes through ServerSettings.Resolve before the POST.
                    var content = new StringContent(JsonConvert.SerializeObject(new {
                        current_version = currentVersion,
                        platform = "Windows",
                        app_name = "GHChinese"
                    }), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(GHChinese.ServerSettings.Resolve(UPDATE_CHECK_URL), content);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var updateResponse = JsonConvert.DeserializeObject<UpdateResponse>(json);

                        if (updateResponse.success)
                        {
                            if (updateResponse.data.has_update)
                            {
                                if (updateResponse.data.important_update)
                                {
                                    ShowUpdateMessage(updateResponse.data);
                                    return false;
                                }
                                else
                                {
                                    ShowUpdateMessage(updateResponse.data);
                                    return true;
                                }
                            }
                            else
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return true;
            }
        }

        private string GetCurrentVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
            catch
            {
                return "1.0.0";
            }
        }

        /// <summary>
        /// Nothing is shown unless an open form with a created handle exists. The box is posted
        /// with BeginInvoke to the first open form, so it runs on that form's UI thread and the
        /// caller does not wait. An important update gets an OK box with a warning icon and opens
        /// the link once the box is dismissed. An optional update gets Yes/No and opens the link
        /// only on Yes.
        /// </summary>
        private void ShowUpdateMessage(UpdateData data)
        {
            try
            {
                string title = data.important_update ? "重要更新" : "有新版本可用";
                string message = $"版本 {data.version} 已发布\n\n{data.release_notes}\n\n下载地址：{data.download_url}";
                
                if (System.Windows.Forms.Application.OpenForms.Count > 0 && 
                    System.Windows.Forms.Application.OpenForms[0].IsHandleCreated)
                {
                    System.Windows.Forms.Application.OpenForms[0].BeginInvoke((Action)(() =>
                    {
                        var result = System.Windows.Forms.MessageBox.Show(
                            message,
                            title,
                            data.important_update ? 
                                System.Windows.Forms.MessageBoxButtons.OK : 
                                System.Windows.Forms.MessageBoxButtons.YesNo,
                            data.important_update ? 
                                System.Windows.Forms.MessageBoxIcon.Warning : 
                                System.Windows.Forms.MessageBoxIcon.Information
                        );
                        
                        if (result == System.Windows.Forms.DialogResult.Yes || data.important_update)
                        {
                            Uri downloadUri;
                            // Only absolute http or https URLs are launched; if starting one
                            // directly fails, explorer.exe is given the quoted URL, and a second
                            // failure is ignored.
                            if (Uri.TryCreate(data.download_url, UriKind.Absolute, out downloadUri) &&
                                (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                            {
                                try { 
                                    System.Diagnostics.Process.Start(downloadUri.AbsoluteUri); 
                                } catch {
                                    try
                                    {
                                        System.Diagnostics.Process.Start("explorer.exe", "\"" + downloadUri.AbsoluteUri + "\"");
                                    } catch {}
                                }
                            }
                        }
                    }));
                }
            }
            catch {}
        }

        #region Response models

        /// <summary>
        /// Property names match the reply's JSON keys; data is read only after success is true.
        /// </summary>
        private class UpdateResponse
        {
            public bool success { get; set; }
            public string message { get; set; }
            public UpdateData data { get; set; }
        }

        private class UpdateData
        {
            public bool has_update { get; set; }
            public string version { get; set; }
            public string release_notes { get; set; }
            public string download_url { get; set; }
            public bool important_update { get; set; }
            public string update_date { get; set; }
        }
        #endregion
    }
}
