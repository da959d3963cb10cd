using Xunit;

namespace Zaggit.Tests
{
    public class ZaggitTests
    {
        static readonly string Name = Client.Name;

        [Fact]
        public void StartShowsHelpPortAndOwnAnnouncement()
        {
            using (var client = new Client())
            {
                var output = client.WaitFor(Name + " is online");
                Assert.Contains("Connected on port 9999 and listening.", output);
                Assert.Contains("To find whos online: #who", output);
                Assert.Contains("To end Zaggit: #q", output);
            }
        }

        [Fact]
        public void TypedLineComesBackWithName()
        {
            using (var client = new Client())
            {
                client.Type("hello all");
                client.WaitFor(Name + " >> hello all");
            }
        }

        [Fact]
        public void PrivateMessageShownOnlyToNamedUser()
        {
            using (var client = new Client())
            {
                client.Type("@someone-else not for me");
                client.Type("@" + Name + " for me");
                var output = client.WaitFor(Name + " >> @" + Name + " for me");
                Assert.DoesNotContain("not for me", output);
            }
        }

        [Fact]
        public void WhoIsAnsweredWithName()
        {
            using (var client = new Client())
            {
                client.Type("#who");
                client.WaitFor("* " + Name);
            }
        }

        [Fact]
        public void BareConfShowsHelpAndColourTable()
        {
            using (var client = new Client())
            {
                client.Type("#conf");
                var output = client.WaitFor("= White: 15");
                Assert.Contains("Use #conf <option> <value>", output);
                Assert.Contains("= Black: 0", output);
            }
        }

        [Fact]
        public void ConfPortIsStoredAndUsedAtNextStart()
        {
            string home;
            using (var client = new Client())
            {
                home = client.Home;
                client.Type("#conf port 9100");
                client.WaitFor("Please restart Zaggit to start using the new port.");
            }
            using (var client = new Client(home))
                client.WaitFor("Connected on port 9100 and listening.");
        }

        [Fact]
        public void ConfRejectsBadOptionsAndValuesAndKeepsColourRange()
        {
            using (var client = new Client())
            {
                client.WaitFor(Name + " is online");
                var before = client.SettingsXml;
                foreach (var line in new[] { "#conf edit 16", "#conf received -1", "#conf nosuch 1", "#conf beep x", "#conf beep", "done" })
                    client.Type(line);
                client.WaitFor(Name + " >> done");
                Assert.Equal(before, client.SettingsXml);

                client.Type("#conf private 15");
                client.Type("done again");
                client.WaitFor(Name + " >> done again");
                Assert.Contains("<PrivateMessageColour>15</PrivateMessageColour>", client.SettingsXml);
            }
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            using (var client = new Client())
            {
                client.WaitFor(Name + " is online");
                Assert.True(client.Quit());
            }
        }

        [Fact]
        public void HashNameRenamesThisClientAndBareHashKeepsIt()
        {
            using (var client = new Client())
            {
                client.Type("#carol");
                client.Type("#");
                client.Type("hi");
                client.Type("@" + Name + " not for carol");
                client.Type("@carol x");
                client.Type("#who");
                var output = client.WaitFor("* carol");
                Assert.Contains("carol >> hi", output);
                Assert.Contains("carol >> @carol x", output);
                Assert.DoesNotContain("not for carol", output);
            }
        }
    }
}
