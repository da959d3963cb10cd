/*
 * Runs a console chat client: it loads settings into static fields, builds a Zaggit instance on
 * the configured port, subscribes to its received messages, announces the user and then reads
 * input forever. Incoming bytes are decoded and either answered, when the text is the "who?"
 * probe, or printed with a background colour that shows whether an "@name" prefix addresses this
 * user. Input lines that start with "#" are commands for settings, the online list, renaming or
 * quitting. Any other line is sent as "name >> text". Main holds back input until the first
 * message of any kind arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zaggit.Extensions;

namespace Zaggit
{
    public class Program
    {
        private static Settings Settings;

        private static System.ConsoleColor EditMessageColour = ConsoleColor.DarkBlue;
        private static System.ConsoleColor ReceivedMessageColour = ConsoleColor.DarkGreen;
        private static System.ConsoleColor PrivateMessageColour = ConsoleColor.DarkYellow;

        private static Zaggit Zaggit { get; set; }

        private static bool BeepOnMessage { get; set; }

        /// <summary>
        /// Set true by the first received message; Main blocks input until then.
        /// </summary>
        private static bool Connectivity { get; set; }

        #region UI Processes

        /// <summary>
        /// A "who?" probe is answered with "* " plus this user's name and is not printed; every
        /// other text goes to Output.
        /// </summary>
        private static void ShowNewMessage(byte[] message)
        {
            if (!Connectivity)
                Connectivity = true;

            var text = Zaggit.Encoding.GetString(message);

            if (text == "who?")
            {
                var response = Zaggit.Encoding.GetBytes(@"* " + Zaggit.Username);
                Zaggit.Send(response);
                return;
            }

            Output(text);
        }

        private static void Output(string text)
        {
            // IndexOf gives -1 when ">> " is absent, so the body then starts at index 2; "ann >>
            // hi" gives 4 and body "hi", while "* bob" gives body "bob".
            var startPortion = text.IndexOf(">> ");
            var bodyText = text.Substring(startPortion + 3);
            bodyText = bodyText.Trim();

            // A message with an empty body, such as "ann >> ", prints nothing.
            if (string.IsNullOrEmpty(bodyText))
                return;

            Console.BackgroundColor = ReceivedMessageColour;

            if (bodyText.First() == '@')
            {
                // For "@bob hi" the space is at 4, Substring(1, 4) yields "bob " and the trim
                // leaves "bob".
                var nextSpacePosition = bodyText.IndexOf(' ');
                if (nextSpacePosition < 0)
                {
                    // An "@name" with no following text, or one addressed to another user, is not
                    // shown; the colour is reset before returning.
                    Console.BackgroundColor = EditMessageColour;
                    return;
                }

                var toUser = bodyText.Substring(1, nextSpacePosition);
                toUser = toUser.Trim();

                if (Zaggit.Username != toUser)
                {
                    Console.BackgroundColor = EditMessageColour;
                    return;
                }

                Console.BackgroundColor = PrivateMessageColour;
            }

            // The whole text is printed, including the sender prefix.
            Console.WriteLine("{0}", text);

            if (BeepOnMessage)
                Console.Beep();

            // Restores the edit colour for the prompt that ReadInput writes next.
            Console.BackgroundColor = EditMessageColour;
        }

        #endregion

        #region Supporting Bits

        /// <summary>
        /// Reloads every setting from a new Settings instance and returns the port; colours are
        /// cast straight to ConsoleColor, which is why Configure range-checks them before storing.
        /// </summary>
        private static int SetupSystem()
        {

            Settings?.Dispose();
            Settings = new Settings();
            int port = Settings.Retrieve(SystemText.PortSettingName);
            BeepOnMessage = Settings.Retrieve(SystemText.BeepOnMessageSettingName) > 0;
            EditMessageColour = (ConsoleColor)Settings.Retrieve(SystemText.EditMessageColourSettingName);
            ReceivedMessageColour = (ConsoleColor)Settings.Retrieve(SystemText.ReceivedMessageColourSettingName);
            PrivateMessageColour = (ConsoleColor)Settings.Retrieve(SystemText.PrivateMessageColourSettingName);
            return port;
        }

        private static void SetupConsole()
        {
            Console.Clear();

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.BackgroundColor = Program.EditMessageColour;

            Console.Title = SystemText.ApplicationTitle;

            Console.WriteLine(SystemText.ApplicationTitle);
            Console.WriteLine(SystemText.ApplicationUrl);
            // A rule of "=" as wide as the console window.
            Console.WriteLine(string.Join(string.Empty, Enumerable.Repeat("=", Console.WindowWidth)));


            Console.WriteLine("Connected on port {0} and listening.", Zaggit.Port);
            Console.WriteLine(SystemText.StartupText.FormatNewLine());
            Console.WriteLine();
        }

        #endregion

        #region Core System

        private static void Main(string[] args)
        {

            var port = SetupSystem();

            Zaggit = new Zaggit(port);
            // Subscribed before the announcement is sent, so messages arriving after it, replies
            // included, are handled.
            Zaggit.MessageReceived += ShowNewMessage;

            SetupConsole();

            string announcement = string.Format(SystemText.UserOnlineAnnouncement, Zaggit.Username);
            byte[] announcementBytes = Zaggit.Encoding.GetBytes(announcement);
            Zaggit.Send(announcementBytes);

            // Polls every 100 ms; if no message ever arrives, the client never reaches the input
            // loop.
            while (!Connectivity)
                System.Threading.Thread.Sleep(100);

            while (true)
                ReadInput();
        }

        /// <summary>
        /// "#conf" alone prints help and each colour with its number; otherwise the input must have
        /// exactly three space-separated parts, as in "#conf beep 1", and the first part is not
        /// checked. Any invalid input returns silently.
        /// </summary>
        private static void Configure(string userText)
        {
            // The numeric ConsoleColor values, used both for the listing and for the range check.
            var possibleColourDigits = Enum.GetValues(typeof(ConsoleColor)).Cast<int>().ToList();

            if (userText == @"#conf")
            {
                Console.WriteLine(SystemText.ConfText.FormatNewLine());

                var names = Enum.GetNames(typeof(ConsoleColor));

                // Both arrays are ordered by value, so index i pairs each name with its number.
                for (int i = 0; i < possibleColourDigits.Count; i++)
                    Console.WriteLine("    = {0}: {1}", names[i], possibleColourDigits[i]);

                return;
            }

            var parts = userText.Split(' ');
            if (parts.Length != 3)
                return;

            var optionName = parts[1];
            var optionValue = parts[2];

            int value = 0;
            if (!int.TryParse(optionValue, out value))
                return;

            var validRequests = new Dictionary<string, string>()
            {
                {"edit", SystemText.EditMessageColourSettingName},
                {"received", SystemText.ReceivedMessageColourSettingName},
                {"private", SystemText.PrivateMessageColourSettingName},
                {"beep", SystemText.BeepOnMessageSettingName},
                {"port", SystemText.PortSettingName},
            };


            if (!validRequests.Keys.Contains(optionName))
                return;

            // Colour settings are range checked, and a port must be one that the next start can use;
            // beep accepts any integer.
            if ((validRequests[optionName].ToLower().Contains("colour") && (value > possibleColourDigits.Max() || value < possibleColourDigits.Min())))
                return;
            if (optionName == "port" && (value < 1 || value > System.Net.IPEndPoint.MaxPort))
                return;

            // Colour and beep changes apply at once through the reload, but the port does not,
            // because Main builds Zaggit only once.
            Settings.Store(validRequests[optionName], value);
            SetupSystem();

            if (optionName == "port")
                Console.WriteLine("Please restart Zaggit to start using the new port.");
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each client that receives "who?" replies with "* name", and Output prints those replies
        /// under this heading.
        /// </summary>
        private static void FindOnline()
        {
            var onlinePing = Zaggit.Encoding.GetBytes(@"who?");
            Console.WriteLine("The following users are online: ");
            Zaggit.Send(onlinePing);
        }

        private static void ReadInput()
        {
            // Returns without a prompt while a receive is running; Main's loop calls again at
            // once, so it spins until the receive ends.
            if (Zaggit.ReceiveInProgress)
                return;

            Console.BackgroundColor = Program.EditMessageColour;
            Console.Write("{0}: ", Zaggit.Username);

            // The end of input (Ctrl+D) ends Zaggit as #q does.
            var userText = Console.ReadLine() ?? "#q";

            // The "#conf", "#who" and "#q" checks must come before the general "#" branch, or
            // those commands would rename the user.
            if (userText.StartsWith("#conf"))
            {
                Configure(userText);
            }
            else if (userText == "#who")
            {
                FindOnline();
            }
            else if (userText == "#q")
            {
                Environment.Exit(0);
            }
            else if (userText.StartsWith("#"))
            {
                // "#<user name>" renames this client; a bare "#" keeps the name.
                if (userText.Length > 1)
                    Zaggit.Username = userText.Substring(1);
            }
            else
            {
                // Uses the "name >> text" shape that Output splits on.
                var message = string.Format("{0} >> {1}", Zaggit.Username, userText);
                var bytes = Zaggit.Encoding.GetBytes(message);
                Zaggit.Send(bytes);
            }
        }

        #endregion
    }
}
