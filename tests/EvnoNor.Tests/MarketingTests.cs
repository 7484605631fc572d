/*
 * Covers how sending and subscribing use the marketing service. An unsubscribed lead blocks
 * delivery, clears the stored recipient and user id, and sets the service to stopping. While the
 * marketing service is unreachable, the stored recipient still gets mail. A token the service no
 * longer knows is fetched again and the lookup retried. Subscribing runs in the background, stores
 * the new lead's id, and ends even when both the post and the token fetch fail.
 */
using System.IO;
using Xunit;

namespace EvnoNor.Tests
{
    [Collection("service")]
    public class MarketingTests
    {
        readonly StandIns stand;

        public MarketingTests(StandIns stand)
        {
            this.stand = stand;
        }

        [Fact]
        public void AnUnsubscribedRecipientGetsNothingAndTheServiceStops()
        {
            EvnoNor service = stand.NewService();
            // The lead is marked unsubscribed by editing the leads file in place.
            File.WriteAllText(stand.Leads, File.ReadAllText(stand.Leads).Replace("\"subscribedSSDDashboard\": true", "\"subscribedSSDDashboard\": false"));

            // send still returns true even though nothing goes out.
            Assert.True(service.getEmailInstance().send("subject", "body"));
            Assert.Empty(stand.Messages());
            Assert.Equal("", service.getRegHelperInstance().GetValueKey("CurrentEmail"));
            Assert.Equal(0, service.getRegHelperInstance().GetIntValueKey("user_id"));
            Assert.True(service.stopping);
        }

        [Fact]
        public void AnUnreachableMarketingServiceKeepsTheRecipient()
        {
            EvnoNor service = stand.NewService();
            Assert.True(service.getEmailInstance().send("subject", "first"));
            // The marketing service is down for the second send only, and the finally block brings
            // it back for later tests.
            stand.StopMarketing();
            try
            {
                Assert.True(service.getEmailInstance().send("subject", "second"));
            }
            finally
            {
                stand.StartMarketing();
            }
            Assert.Equal(new[] { "first", "second" }, stand.Messages().ConvertAll(m => m.Body));
            // The recipient is kept because the lookup could not answer, which is not the same as
            // a refusal.
            Assert.Equal(StandIns.Email, service.getRegHelperInstance().GetValueKey("CurrentEmail"));
            Assert.False(service.stopping);
        }

        [Fact]
        public void ARejectedTokenIsFetchedAgainAndTheLookupRetried()
        {
            EvnoNor service = stand.NewService();
            Assert.True(service.getEmailInstance().send("subject", "first"));
            // A restarted marketing service no longer knows the token that the service holds.
            stand.StopMarketing();
            stand.StartMarketing();
            Assert.True(service.getEmailInstance().send("subject", "second"));

            Assert.Equal(new[] { "first", "second" }, stand.Messages().ConvertAll(m => m.Body));
            Assert.Equal(StandIns.Email, service.getRegHelperInstance().GetValueKey("CurrentEmail"));
        }

        [Fact]
        public void SubscribeCreatesTheLeadAndStoresItsId()
        {
            EvnoNor service = stand.NewService();
            CMarketo marketo = service.getMarketoInstance();

            marketo.subscribe("new@example.com", true);
            // subscribe returns before its work ends, so the test waits until isProcessing turns
            // false.
            StandIns.WaitFor(() => !marketo.isProcessing());

            Assert.Contains("\"email\": \"new@example.com\"", File.ReadAllText(stand.Leads));
            // The new lead is the second one in the leads file, so its id 2 is stored in the
            // registry and on the instance.
            Assert.Equal(2, service.getRegHelperInstance().GetIntValueKey("user_id"));
            Assert.Equal(2, marketo.getUserId());
        }

        [Fact]
        public void ASubscribeThatCantReachTheServiceStillEnds()
        {
            EvnoNor service = stand.NewService();
            CMarketo marketo = service.getMarketoInstance();
            // This call gets a valid token while the service is still up.
            Assert.True(marketo.isSubscribed(StandIns.Email, "1"));
            stand.StopMarketing();
            try
            {
                // The post fails with a valid token, then the token fetch itself fails.
                marketo.subscribe("new@example.com", true);
                StandIns.WaitFor(() => !marketo.isProcessing());
                // init runs before the second attempt, so that attempt must fetch a token while
                // the service is down.
                marketo.init(service);
                marketo.subscribe("new@example.com", true);
                StandIns.WaitFor(() => !marketo.isProcessing());
            }
            finally
            {
                stand.StartMarketing();
            }
            // Neither failed subscribe replaced the stored user id 1.
            Assert.Equal(1, service.getRegHelperInstance().GetIntValueKey("user_id"));
        }
    }
}
