/*
 * Checks how request and response packages pass through Json.NET and how
 * ObteLixPackageUtil.GetResponseData turns a ReturnCode, a List or an NSList into response data.
 * Success gives "0000" with the records and a count; failure gives an error code and message.
 * Everything runs in memory, with no database or page request.
 */
using System.Collections.Generic;
using BelleRia.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NSCommon;
using Xunit;

namespace BelleRia.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// The smallest entity usable in an NSList, with one field to find in the serialized
        /// records.
        /// </summary>
        public class Item : NSEntityBase
        {
            public string Name { get; set; }
        }

        [Fact]
        public void RequestAndResponsePackagesGoThroughJson()
        {
            // A request package as a page posts it; its head read back as DBAccessPageUrl reads it.
            string posted = JsonConvert.SerializeObject(new { Request = new RequestPackage { Head = new Head { NWVersion = "1.0", NWCode = 10201 }, Data = new AjaxRequest { SubDBConfigID = 3 } } });
            Assert.Equal(10201, JsonConvert.DeserializeObject<Head>(JObject.Parse(posted).SelectToken("Request.Head").ToString()).NWCode);

            // In this head NWCode is the string "A01", unlike Head's numeric 10201. Data is left
            // as a JObject to be converted later with ToObject.
            ObteLixRequestPackage request = JsonConvert.DeserializeObject<ObteLixRequestPackage>("{\"Head\":{\"NWCode\":\"A01\",\"NWGUID\":\"g\"},\"Data\":{\"SubDBConfigID\":3}}");
            Assert.Equal(3, ((JObject)request.Data).ToObject<AjaxRequest>().SubDBConfigID);

            NSList<Item> page = new NSList<Item> { new Item { Name = "a" }, new Item { Name = "b" } };
            // RecordCount is expected to be 40 from RecodeCount, not 2 from the list length.
            page.RecodeCount = 40;
            // The response reuses the request's head, so its NWCode comes back as "A01".
            JObject answer = JObject.FromObject(new ObteLixRsponsePackage { Head = request.Head, Data = ObteLixPackageUtil.GetResponseData(page) });
            Assert.Equal("A01", (string)answer["Head"]["NWCode"]);
            Assert.Equal("0000", (string)answer["Data"]["NWRespCode"]);
            Assert.Equal(40, (int)answer["Data"]["RecordCount"]);
            Assert.Equal("b", (string)answer["Data"]["Record"][1]["Name"]);
        }

        [Fact]
        public void ReturnCodeBranches()
        {
            // A null ReturnCode gives "-1" with a fixed server-error message.
            ObteLixResponseData none = ObteLixPackageUtil.GetResponseData((ReturnCode)null);
            Assert.Equal(new[] { "-1", "服务器执行出错" }, new[] { none.NWRespCode, none.NWErrMsg });

            // A negative code is passed through as text, with Summary as the message.
            ObteLixResponseData failed = ObteLixPackageUtil.GetResponseData(new ReturnCode { Code = -110, Summary = "bad" });
            Assert.Equal(new[] { "-110", "bad" }, new[] { failed.NWRespCode, failed.NWErrMsg });

            ReturnCode rc = new ReturnCode { Code = 0 };
            ObteLixResponseData done = ObteLixPackageUtil.GetResponseData(rc);
            Assert.Equal("0000", done.NWRespCode);
            // Code 0 succeeds, and the record holds the very ReturnCode instance.
            Assert.Same(rc, Assert.Single(done.Record));
        }

        [Fact]
        public void ListBranches()
        {
            ReturnCode bad = new ReturnCode { Code = -110, Summary = "bad" };
            // A null list is an error ("数据为空"), but an empty List succeeds with "0000" and count
            // 0.
            Assert.Equal("数据为空", ObteLixPackageUtil.GetResponseData((List<string>)null).NWErrMsg);
            Assert.Equal(0, ObteLixPackageUtil.GetResponseData(new List<string>()).RecordCount);
            Assert.Equal("0000", ObteLixPackageUtil.GetResponseData(new List<string>()).NWRespCode);
            ObteLixResponseData two = ObteLixPackageUtil.GetResponseData(new List<string> { "a", "b" });
            Assert.Equal(2, two.RecordCount);
            Assert.Equal(new object[] { "a", "b" }, two.Record);
            // With a failing ReturnCode the list overload reports "-1", not the code -110, and
            // takes the message from Summary.
            ObteLixResponseData listFailed = ObteLixPackageUtil.GetResponseData(new List<string> { "a" }, bad);
            Assert.Equal(new[] { "-1", "bad" }, new[] { listFailed.NWRespCode, listFailed.NWErrMsg });

            // Unlike an empty List, an empty NSList is reported as "数据为空", just like a null one.
            Assert.Equal("数据为空", ObteLixPackageUtil.GetResponseData(new NSList<Item>()).NWErrMsg);
            Assert.Equal("数据为空", ObteLixPackageUtil.GetResponseData((NSList<Item>)null).NWErrMsg);
            ObteLixResponseData nsFailed = ObteLixPackageUtil.GetResponseData(new NSList<Item> { new Item() }, bad);
            Assert.Equal(new[] { "-1", "bad" }, new[] { nsFailed.NWRespCode, nsFailed.NWErrMsg });
        }
    }
}
