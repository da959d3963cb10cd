/*
 * Runs the chat program end to end, mostly through Client processes that each get a fresh home
 * folder and broadcast on loopback, so every client on the machine hears every line. Tests type
 * lines and wait for the expected output, and check settings in the file or by restarting with the
 * same home. One test instead builds a Zaggit in this process to check that disposing it frees its
 * port.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Zaggit.Tests
{
    public class ZaggitTests
    {
        /// <summary>
        /// The child processes run as the same user, so this is the name they announce and put
        /// before each line.
        /// </summary>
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

                // A second client on this machine listens on the same port.
                using (var second = new Client())
                {
                    second.WaitFor(Name + " is online");
                    second.Type("from the second");
                    client.WaitFor(Name + " >> from the second");
                }
            }
        }

        [Fact]
        public void DisposeStopsListeningAndReleasesThePort()
        {
            // Set in this process before the Zaggit is built, as Client does for its child, here
            // aiming at this machine alone on port 9300.
            Environment.SetEnvironmentVariable("ZAGGIT_ADDRESS", "127.0.0.1");
            var received = new ManualResetEventSlim();
            var zaggit = new Zaggit(9300);
            zaggit.MessageReceived += message => received.Set();
            // The ping is resent every 100 ms, up to 50 times, because a datagram sent before the
            // socket listens is lost.
            for (int i = 0; i < 50 && !received.IsSet; i++)
            {
                zaggit.Send(zaggit.Encoding.GetBytes("ping"));
                received.Wait(100);
            }
            Assert.True(received.IsSet);
            zaggit.Dispose();
            // Binding 9300 throws SocketException while the old socket holds it, so this retries
            // for up to 5 seconds and returns on the first success.
            for (int i = 0; i < 50; i++)
            {
                try { using (new UdpClient(9300)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Assert.Fail("Port 9300 is still bound.");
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
                // Typed first, so by the time the later line is shown this one would have been
                // shown too had it not been filtered.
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
                // Each line breaks a rule: colour 16 and -1 are out of range, nosuch is no option,
                // x and a missing value are no numbers, and 70000 is above 65535. Because done is
                // echoed only after these lines, the file compared next would show any change they
                // made.
                foreach (var line in new[] { "#conf edit 16", "#conf received -1", "#conf nosuch 1", "#conf beep x", "#conf beep", "#conf port 70000", "done" })
                    client.Type(line);
                client.WaitFor(Name + " >> done");
                Assert.Equal(before, client.SettingsXml);

                // 15 is accepted, so the colour limit includes 15.
                client.Type("#conf private 15");
                client.Type("done again");
                client.WaitFor(Name + " >> done again");
                Assert.Contains("<PrivateMessageColour>15</PrivateMessageColour>", client.SettingsXml);
            }
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            // Both ways of ending are tried on fresh clients, and closing input must also give
            // exit code 0.
            using (var client = new Client())
            {
                client.WaitFor(Name + " is online");
                Assert.True(client.Quit());
            }
            using (var client = new Client())
            {
                client.WaitFor(Name + " is online");
                Assert.True(client.EndInput());
            }
        }

        [Fact]
        public void HashNameRenamesThisClientAndBareHashKeepsIt()
        {
            using (var client = new Client())
            {
                // The bare # leaves the name as carol, so the line to the old user name is
                // filtered while the line to carol is shown.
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
