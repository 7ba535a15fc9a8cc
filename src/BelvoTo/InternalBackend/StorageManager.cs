using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BelvoTo.UnityUtil;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Fetches the program's documents from the backend over HTTP. The callbacks run on the main
    /// thread, where the request was made.
    /// </summary>
    public class StorageManager
    {
        static readonly HttpClient _client = new HttpClient();
        readonly Uri _backendAddress;

        /// <summary>
        /// The bytes of all the answers so far.
        /// </summary>
        public long TotalBytesDownloaded { get; private set; }

        public StorageManager(string backendAddress)
        {
            _backendAddress = new Uri(backendAddress);
        }

        /// <param name="offline">Asks for the tips of the offline flow.</param>
        public void GetAllTips(bool offline, Action<Tips> onOk, Action<PelberiaHttpError> onError)
        {
            Get("tips?offline=" + (offline ? "true" : "false"),
                bytes => onOk(JsonHelper.FromJson<Tips>(Encoding.UTF8.GetString(bytes))), onError);
        }

        /// <summary>
        /// The backend the program's content lives in.
        /// </summary>
        public string GetBackendContainer()
        {
            return _backendAddress.Authority;
        }

        public void ListContentSpaces(bool includeSharedWorkSpace, Action<List<BackendFileInfo>> onOk, Action<PelberiaHttpError> onError)
        {
            Get("spaces?shared=" + (includeSharedWorkSpace ? "true" : "false"),
                bytes => onOk(JsonHelper.FromJson<List<BackendFileInfo>>(Encoding.UTF8.GetString(bytes))), onError);
        }

        /// <summary>
        /// The file's info at its newest revision. Requests start at once, whatever their priority.
        /// </summary>
        public void GetNewestFileInfo(string fileId, OperationPriority priority, Action<BackendFileInfo> onOk, Action<string> onError)
        {
            Get("info/" + Uri.EscapeDataString(fileId),
                bytes => onOk(JsonHelper.FromJson<BackendFileInfo>(Encoding.UTF8.GetString(bytes))), error => onError(error.ToString()));
        }

        /// <summary>
        /// The newest infos of the files, one request each; a failed request fails the whole, but
        /// with skipMissing a file the backend does not have is only left out.
        /// </summary>
        public async Task<(List<BackendFileInfo>, PelberiaHttpError)> RunRefreshMultipleInfoRequest(List<string> ids,
            OperationPriority priority, Action<float> onProgress, bool skipMissing)
        {
            var infos = new List<BackendFileInfo>();
            foreach (var id in ids)
            {
                var done = new TaskCompletionSource<PelberiaHttpError>();
                Get("info/" + Uri.EscapeDataString(id), bytes =>
                {
                    infos.Add(JsonHelper.FromJson<BackendFileInfo>(Encoding.UTF8.GetString(bytes)));
                    done.SetResult(null);
                }, done.SetResult);
                var error = await done.Task;
                if (error != null && !(skipMissing && error.ToString().Contains(": 404")))
                {
                    return (null, error);
                }
                onProgress?.Invoke((float)infos.Count / ids.Count);
            }
            return (infos, null);
        }

        /// <summary>
        /// The content of the file's revision.
        /// </summary>
        public void DownloadFile(BackendFileInfo file, Action<byte[]> onOk, Action<PelberiaHttpError> onError)
        {
            Get("files/" + Uri.EscapeDataString(file.id) + "/" + file.revision, onOk, onError);
        }

        public void GetTipsImage(string path, Action<byte[]> onOk, Action<PelberiaHttpError> onError)
        {
            Get(path, onOk, onError);
        }

        async void Get(string path, Action<byte[]> onOk, Action<PelberiaHttpError> onError)
        {
            byte[] bytes;
            try
            {
                using var response = await _client.GetAsync(new Uri(_backendAddress, path));
                if (!response.IsSuccessStatusCode)
                {
                    onError(new PelberiaHttpError(PelberiaErrorStatus.Invalid_Response, (int)response.StatusCode + " for " + path));
                    return;
                }
                bytes = await response.Content.ReadAsByteArrayAsync();
                TotalBytesDownloaded += bytes.Length;
            }
            catch (HttpRequestException e)
            {
                onError(new PelberiaHttpError(PelberiaErrorStatus.Connection_Error, e.Message));
                return;
            }
            onOk(bytes);
        }
    }
}
