// Stand-in for the Aliyun.OSS object-store SDK, which no registry here serves: the members that
// MusicAIManageService and MusicAIDownloadManager call. Objects are stored and read with plain
// HTTP PUT/GET of http://{endpoint}/{bucket}/{key} (the endpoint comes without a scheme); a
// refused request throws.
using System.Net.Http;

namespace Aliyun.OSS
{
    public class PutObjectResult
    {
    }

    public class OssObject
    {
        public Stream Content { get; set; }
    }

    public class OssClient
    {
        private static readonly HttpClient Http = new();
        private readonly string _endpoint;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, string securityToken)
        {
            _endpoint = endpoint.TrimEnd('/');
        }

        public PutObjectResult PutObject(string bucketName, string key, string fileToUpload)
        {
            using var file = File.OpenRead(fileToUpload);
            using var response = Http.Send(Request(HttpMethod.Put, bucketName, key, new StreamContent(file)));
            response.EnsureSuccessStatusCode();
            return new PutObjectResult();
        }

        public OssObject GetObject(string bucketName, string key)
        {
            var response = Http.Send(Request(HttpMethod.Get, bucketName, key, null));
            response.EnsureSuccessStatusCode();
            return new OssObject { Content = response.Content.ReadAsStream() };
        }

        private HttpRequestMessage Request(HttpMethod method, string bucketName, string key, HttpContent content)
        {
            return new HttpRequestMessage(method, $"http://{_endpoint}/{bucketName}/{key}") { Content = content };
        }
    }
}
