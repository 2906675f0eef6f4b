using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace TrainingManager.Tests
{
    /// <summary>An HTTP client of the running site that keeps its cookies and does not follow redirects.</summary>
    public class SiteClient : IDisposable
    {
        public CookieContainer Cookies { get; private set; }
        public HttpClient Http { get; private set; }

        public SiteClient(string baseUrl)
        {
            Cookies = new CookieContainer();
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromMinutes(5),
            };
        }

        /// <summary>Signs in through the stand-in sign-in page.</summary>
        public void SignIn(string userName)
        {
            var response = PostForm("Account/Login", new Dictionary<string, string> { { "userName", userName }, { "returnUrl", "" } });
            if (response.StatusCode != HttpStatusCode.Found)
                throw new InvalidOperationException("Sign-in of " + userName + " failed: " + (int)response.StatusCode);
        }

        public HttpResponseMessage Get(string path)
        {
            return Http.GetAsync(path).Result;
        }

        public string GetString(string path)
        {
            var response = Get(path);
            var body = response.Content.ReadAsStringAsync().Result;
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException("GET " + path + ": " + (int)response.StatusCode + "\n" + body);
            return body;
        }

        public HttpResponseMessage PostForm(string path, IEnumerable<KeyValuePair<string, string>> fields)
        {
            return Http.PostAsync(path, new FormUrlEncodedContent(fields)).Result;
        }

        public void Dispose()
        {
            Http.Dispose();
        }
    }
}
