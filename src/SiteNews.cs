/*
 * Fetches a launcher news feed from a language-specific site, parses it with Json.NET and returns
 * up to six articles linking over HTTPS to that site or its forum. The constructor fixes all
 * addresses from one flag; LoadAsync uses one HttpClient shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BrabeRex.Lite {
    internal sealed class SiteNews {
        private static readonly HttpClient Http;
        private readonly Uri endpoint;

        public Uri Website { get; }
        public Uri Forum { get; }

        public SiteNews(bool english) {
            Website = new Uri(english ? "https://portal-en.example" : "https://portal-ru.example");
            Forum = new Uri(english ? "https://forum.portal-en.example" : "https://forum.portal-ru.example");
            endpoint = new Uri(Website, english ? "/api/launcher/news?lang=en" : "/api/launcher/news");
        }

        public async Task<IReadOnlyList<Article>> LoadAsync(CancellationToken cancellation) {
            using(HttpResponseMessage response = await Http.GetAsync(endpoint, cancellation).ConfigureAwait(false)) {
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Feed feed = JsonConvert.DeserializeObject<Feed>(body);
                Article[] articles = feed?.Items;
                // A null feed or a feed without an Items array throws instead of returning an
                // empty list.
                if(articles == null) throw new JsonSerializationException("News response has no items.");
                // Invalid entries are filtered out before counting, so later valid articles can
                // still fill the six places.
                return articles.Where(IsArticle).Take(6).ToArray();
            }
        }

        /// <summary>
        /// Keeps only absolute HTTPS links on the default port, with no user info, whose host is
        /// the Website or Forum host.
        /// </summary>
        private bool IsArticle(Article article) {
            Uri url;
            return article != null
                && !String.IsNullOrWhiteSpace(article.Title)
                && Uri.TryCreate(article.Url, UriKind.Absolute, out url)
                && url.Scheme == Uri.UriSchemeHttps
                && url.IsDefaultPort
                && String.IsNullOrEmpty(url.UserInfo)
                && (url.Host == Website.Host || url.Host == Forum.Host);
        }

        private sealed class Feed {
            public Article[] Items { get; set; }
        }

        public sealed class Article {
            public string Title { get; set; }
            public string Excerpt { get; set; }
            public string Url { get; set; }
        }

        static SiteNews() {
            // With redirects off, a 3xx reply reaches EnsureSuccessStatusCode and throws.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            Http = new HttpClient(handler) {
                Timeout = TimeSpan.FromSeconds(12),
                MaxResponseContentBufferSize = 2 * 1024 * 1024
            };
        }
    }
}
