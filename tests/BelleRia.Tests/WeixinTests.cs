/*
 * Tests HttpHelper.CreateSaveQRCodeNew against a WeixinStub. Each test first sets the static
 * HttpHelper.ACCESS_TOKEN, because that token is shared between calls and between tests. Save
 * asserts success and that the file exists, then returns the path so the caller deletes it.
 */
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using BelleRia.Base;
using Weixin;
using Xunit;

namespace BelleRia.Tests
{
    /// <summary>
    /// HttpHelper.CreateSaveQRCodeNew against the WeChat stand-in (stubs/Weixin), started at the
    /// WeixinApiUrl setting for each test and stopped after it.
    /// </summary>
    public class WeixinTests
    {
        private static string NewPath()
        {
            // The Guid in "N" format is 32 hex digits without hyphens, so files saved in a row get
            // distinct names.
            return Path.Combine(Path.GetTempPath(), "qr-" + System.Guid.NewGuid().ToString("N") + ".jpg");
        }

        private static string Save(WeixinStub stub, string page, string scene)
        {
            string path = NewPath();
            Assert.True(HttpHelper.CreateSaveQRCodeNew(path, page, scene));
            Assert.True(File.Exists(path));
            return path;
        }

        [Fact]
        public void SavesJpegOfCodeForPageAndScene()
        {
            // Clearing the static token keeps one left by an earlier test from reaching this one.
            HttpHelper.ACCESS_TOKEN = null;
            using (WeixinStub stub = new WeixinStub(ConfigurationManager.AppSettings["WeixinApiUrl"]))
            {
                string path = Save(stub, "pages/Shop/Shop", "id=42");
                byte[] bytes = File.ReadAllBytes(path);
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { bytes[0], bytes[1] });
                using (Bitmap bitmap = new Bitmap(path))
                {
                    // The decoded text must be the page, a question mark, then the scene.
                    Assert.Equal("pages/Shop/Shop?id=42", new ZXing.BarcodeReader().Decode(bitmap).Text);
                }
                File.Delete(path);
            }
        }

        [Fact]
        public void UnknownTokenIsRetriedOnceWithNewOne()
        {
            // The stub never issued "expired", so the first code request fails and the helper must
            // fetch a token and repeat once.
            HttpHelper.ACCESS_TOKEN = "expired";
            using (WeixinStub stub = new WeixinStub(ConfigurationManager.AppSettings["WeixinApiUrl"]))
            {
                File.Delete(Save(stub, "pages/Home/Home", "a=1"));
                Assert.Equal(new[] { "stub-token-1" }, stub.Issued);
                // CodeRequests[i][0] is the token sent with request i.
                Assert.Equal(2, stub.CodeRequests.Count);
                Assert.Equal("expired", stub.CodeRequests[0][0]);
                Assert.Equal("stub-token-1", stub.CodeRequests[1][0]);
                Assert.Equal("stub-token-1", HttpHelper.ACCESS_TOKEN);
            }
        }

        [Fact]
        public void CodesInARowAreAllSavedAndARefusedSceneAnswersFalse()
        {
            HttpHelper.ACCESS_TOKEN = null;
            using (WeixinStub stub = new WeixinStub(ConfigurationManager.AppSettings["WeixinApiUrl"]))
            {
                // The three saves run one after another inside a single task, so the wait caps
                // their total time at 20 seconds.
                Task<string[]> three = Task.Run(() => new[] { Save(stub, "pages/Order/Detail", "id=7001"), Save(stub, "pages/Shop/Index", "sid=88&ch=vx"), Save(stub, "pages/Home/Home", "b=2") });
                Assert.True(three.Wait(20000), "three codes in a row did not finish");
                foreach (string saved in three.Result)
                    File.Delete(saved);
                string path = NewPath();
                // The stub refuses a 33-character scene, so the call must answer false and leave
                // no file.
                Assert.False(HttpHelper.CreateSaveQRCodeNew(path, "pages/Home/Home", new string('s', 33)));
                Assert.False(File.Exists(path));
            }
        }
    }
}
