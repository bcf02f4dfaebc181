/*
 * Checks how ConvertGAEventToAIEvent reads a query string. The ea value, URL-decoded, becomes the
 * event name, and an el value becomes a single "Label" property. Without el the property set is
 * null, and a string with no ea, or an empty one, gives no event.
 */
using DisplayUI.Integrations;
using Xunit;

namespace DisplayReceiver.Tests
{
    public class ApplicationInsightsTests
    {
        [Fact]
        public void GAEventGivesTheEventAndItsLabel()
        {
            var labelled = ApplicationInsights.ConvertGAEventToAIEvent("interactionType=Display&ea=Ack.ItemGroup.Failed&el=Item%20Ack%20failed.");
            Assert.Equal("Ack.ItemGroup.Failed", labelled.m_sEvent);
            Assert.Equal("Item Ack failed.", Assert.Single(labelled.m_pProperties, p => p.Key == "Label").Value);

            var bare = ApplicationInsights.ConvertGAEventToAIEvent("interactionType=Display&ea=Display%20Shown");
            Assert.Equal("Display Shown", bare.m_sEvent);
            Assert.Null(bare.m_pProperties);

            // Having only an interactionType is not enough to make an event.
            Assert.Null(ApplicationInsights.ConvertGAEventToAIEvent("interactionType=Display"));
            Assert.Null(ApplicationInsights.ConvertGAEventToAIEvent(""));
        }
    }
}
