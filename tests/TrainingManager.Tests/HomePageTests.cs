using System.Net;
using Xunit;

namespace TrainingManager.Tests
{
    [Collection("Site")]
    public class HomePageTests
    {
        private readonly SiteFixture _site;

        public HomePageTests(SiteFixture site)
        {
            _site = site;
        }

        // Job 1: the training manager home page.
        [Fact]
        public void HomePageRendersForSignedInUserAndSendsAnonymousToSignIn()
        {
            using (var anonymous = _site.NewClient())
            {
                var response = anonymous.Get("TrainingManager/Index");
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Contains("/Account/Login", response.Headers.Location.OriginalString);
            }

            using (var client = _site.NewClient())
            {
                client.SignIn("member");
                Assert.Contains("Training manager", client.GetString("TrainingManager/Index"));
            }
        }
    }
}
