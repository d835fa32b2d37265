using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MIBENIX.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MIBENIX.Tests
{
    public class PhoneTests : IDisposable
    {
        readonly int _port = FreePort();
        // The certificate is the server's own, so the client trusts it blindly.
        readonly HttpClient _http = new HttpClient(new HttpClientHandler
            { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

        public PhoneTests() => Engine.Reset();

        public void Dispose()
        {
            _http.Dispose();
            PhoneControllerServer.Stop();
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", null);
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void BootGame()
        {
            Environment.SetEnvironmentVariable("MIBENIX_PHONE_PORT", _port.ToString());
            SceneManager.RegisterPlaceholder("MainMenu", () => { });
            Engine.Boot("MainMenu", typeof(PhoneControllerServer).Assembly);
        }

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
            Assert.EndsWith(":" + _port, PhoneControllerServer.Url ?? ":" + _port);   // null with no network
            Assert.Contains("deviceorientation", await _http.GetStringAsync("https://127.0.0.1:" + _port + "/"));

            Assert.Equal("1", await Send("a", "steer=-0.5&throttle=1&brake=0&drift=1&boost=0&powerupTaps=2&resetTaps=0&cameraTaps=1"));
            Assert.True(PhoneInputHub.TryGet(0, out var a));
            Assert.Equal((-0.5f, 1f, true, false, 2, 1), (a.steer, a.throttle, a.drift, a.boost, a.powerupTaps, a.cameraTaps));
            Assert.Equal(1, PhoneInputHub.ConnectedCount);

            Assert.Equal("2", await Send("b", "brake=1&boost=1"));
            Assert.True(PhoneInputHub.TryGet(1, out var b));
            Assert.Equal((1f, true), (b.brake, b.boost));
            Assert.Equal(2, PhoneInputHub.ConnectedCount);
            Assert.False(PhoneInputHub.TryGet(2, out _));
            Assert.False(PhoneInputHub.TryGet(-1, out _));
        }

        [Fact]
        public async Task AQuietPhoneDropsOutAndTheNextMovesUp()
        {
            BootGame();
            await Send("a", "throttle=1");
            await Task.Delay(2000);
            await Send("b", "brake=1");
            await Task.Delay(1500);
            Assert.Equal(1, PhoneInputHub.ConnectedCount);
            Assert.True(PhoneInputHub.TryGet(0, out var b));
            Assert.Equal(1f, b.brake);
        }

        [Fact]
        public void ABusyPortIsTheStatus()
        {
            var squatter = new TcpListener(IPAddress.Any, _port);
            squatter.Start();
            try
            {
                BootGame();
                Assert.False(PhoneControllerServer.Running);
                Assert.Contains(_port.ToString(), PhoneControllerServer.Status);
            }
            finally { squatter.Stop(); }
        }
    }
}
