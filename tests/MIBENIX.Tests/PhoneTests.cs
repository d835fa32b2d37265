/*
 * Tests the phone controller end to end. Each test boots the game with the phone server on its own
 * free port and posts form-encoded input to /input over HTTPS. The tests check that PhoneInputHub
 * gives slots in order of arrival and drops a phone that has been quiet for over 3 s. They also
 * check that a paired phone drives P2's PlayerVehicleInput in a versus race. The constructor and
 * Dispose both stop the server, so every boot opens the port the test chose.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MIBENIX.Core;
using MIBENIX.Net;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MIBENIX.Tests
{
    public class PhoneTests : IDisposable
    {
        /// <summary>
        /// Picked once per test instance; BootGame passes it to the game through
        /// MIBENIX_PHONE_PORT.
        /// </summary>
        readonly int _port = TestGame.FreePort();
        // The certificate is the server's own, so the client trusts it blindly.
        readonly HttpClient _http = new HttpClient(new HttpClientHandler
            { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

        // A game booted by another test may still hold a server on another port; like a new
        // player, each test starts with none, so the boot opens this test's port.
        public PhoneTests() => PhoneControllerServer.Stop();

        public void Dispose()
        {
            _http.Dispose();
            // Clearing the variable as well as stopping the server means a later boot does not
            // reuse this test's port.
            PhoneControllerServer.Stop();
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", null);
        }

        void BootGame()
        {
            // The variable must be set before TestGame.Start, since the server opens its port
            // during that boot.
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", _port.ToString());
            TestGame.Start();
        }

        /// <summary>
        /// The reply body is the phone's 1-based slot number, while PhoneInputHub.TryGet takes a
        /// 0-based index.
        /// </summary>
        async Task<string> Send(string phone, string input)
        {
            var r = await _http.PostAsync("https://127.0.0.1:" + _port + "/input", new StringContent("id=" + phone + "&" + input));
            return await r.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task PhonesServeThePageAndDriveTheirSlotsInOrder()
        {
            BootGame();
            Assert.True(PhoneControllerServer.Running);
            // With no network Url is null, and the fallback string keeps the check passing.
            Assert.EndsWith(":" + _port, PhoneControllerServer.Url ?? ":" + _port);   // null with no network
            Assert.Contains("deviceorientation", await _http.GetStringAsync("https://127.0.0.1:" + _port + "/"));

            // Phone "a" posts first, so it takes slot 1, which is index 0 in the hub; drift=1
            // reads back as true and boost=0 as false.
            Assert.Equal("1", await Send("a", "steer=-0.5&throttle=1&brake=0&drift=1&boost=0&powerupTaps=2&resetTaps=0&cameraTaps=1"));
            Assert.True(PhoneInputHub.TryGet(0, out var a));
            Assert.Equal((-0.5f, 1f, true, false, 2, 1), (a.steer, a.throttle, a.drift, a.boost, a.powerupTaps, a.cameraTaps));
            Assert.Equal(1, PhoneInputHub.ConnectedCount);

            Assert.Equal("2", await Send("b", "brake=1&boost=1"));
            Assert.True(PhoneInputHub.TryGet(1, out var b));
            Assert.Equal((1f, true), (b.brake, b.boost));
            Assert.Equal(2, PhoneInputHub.ConnectedCount);
            // With two phones connected, only indices 0 and 1 succeed, so index 2 and index -1
            // both fail.
            Assert.False(PhoneInputHub.TryGet(2, out _));
            Assert.False(PhoneInputHub.TryGet(-1, out _));
        }

        [Fact]
        public async Task AQuietPhoneDropsOutAndTheNextMovesUp()
        {
            BootGame();
            Assert.Equal("1", await Send("a", "throttle=1"));
            var quiet = Stopwatch.StartNew();
            Assert.Equal("2", await Send("b", "brake=1"));
            // Past the hub's 3 s (by more than its clock's tick) since a's last input, b's next
            // input finds a gone and b moved up to phone 1.
            while (quiet.ElapsedMilliseconds < 3050) await Task.Delay(3050 - (int)quiet.ElapsedMilliseconds);
            // The reply "1" shows that a was dropped and b took the first slot.
            Assert.Equal("1", await Send("b", "brake=1"));
            Assert.Equal(1, PhoneInputHub.ConnectedCount);
            Assert.True(PhoneInputHub.TryGet(0, out var b));
            Assert.Equal(1f, b.brake);
        }

        [Fact]
        public async Task TheVersusCardPairsAPhoneThatDrivesP2InTheRace()
        {
            BootGame();
            TestGame.Press("downArrow");
            TestGame.Press("enter");   // VS MODE
            string url = PhoneControllerServer.Url;
            Assert.True(TestGame.Shows(url == null ? "NO NETWORK" : url.Replace("https://", "")));
            if (url != null) Assert.NotNull(GameObject.Find("Qr").GetComponent<Image>().sprite);
            Assert.True(TestGame.Shows("WAITING FOR A PHONE..."));
            // A throttle of 0 pairs the phone as slot 1 without readying P2; the next frame
            // redraws the card.
            Assert.Equal("1", await Send("p", "throttle=0"));
            Engine.Frame();
            Assert.True(TestGame.Shows("PHONE 1 CONNECTED!"));

            // F2 steps P2 past the keyboard and the pads to PHONE 1; the phone's gas readies P2,
            // space P1; then START RACE!.
            for (int i = 0; i < 3; i++) TestGame.Press("f2");
            Assert.Equal(ControlScheme.Phone1, QuickRaceConfig.P2Controls);
            await Send("p", "throttle=1");
            Engine.Frame();
            TestGame.Press("space");
            TestGame.Press("upArrow");
            TestGame.Press("enter");
            // Frames run until the race reaches Racing, at most 900 of them; the null check covers
            // the frames before the track scene has a RaceManager.
            for (int i = 0; i < 900 && RaceManager.Instance?.Phase != RacePhase.Racing; i++) Engine.Frame();
            Assert.Equal(RacePhase.Racing, RaceManager.Instance?.Phase);

            // P2 is found among the racers by its racer name.
            var p2 = RaceManager.Instance.racers.Find(r => r.racerName == "P2");
            var input = p2.GetComponent<PlayerVehicleInput>();
            Assert.Equal(ControlScheme.Phone1, input.scheme);
            await Send("p", "steer=0.5&throttle=1");
            // A second of frames lets the phone's state reach the input component and builds the
            // car past 20 km/h.
            Engine.Run(1f);
            Assert.Equal((1f, 0.5f), (input.Throttle, input.Steer));
            Assert.True(p2.GetComponent<ArcadeVehicleController>().SpeedKph > 20f);

            // A reset tap is one press.
            await Send("p", "steer=0.5&throttle=1&resetTaps=1");
            // ResetPressed is true on the first frame after the tap and false on the next, with no
            // new post in between.
            Engine.Frame();
            Assert.True(input.ResetPressed);
            Engine.Frame();
            Assert.False(input.ResetPressed);
        }

        [Fact]
        public void ABusyPortShowsOnThePhoneCard()
        {
            // This listener holds the test's port before the game boots, so the server cannot
            // start on it.
            var squatter = new TcpListener(IPAddress.Any, _port);
            squatter.Start();
            // The finally block frees the port even when an assertion fails.
            try
            {
                BootGame();
                TestGame.Press("downArrow");
                TestGame.Press("enter");   // VS MODE
                Assert.False(PhoneControllerServer.Running);
                Assert.True(TestGame.Shows("PORT " + _port + " UNAVAILABLE"));
            }
            finally { squatter.Stop(); }
        }
    }
}
