using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Mypay;
using MypayGateway;
using Xunit;

namespace Mypay.Tests
{
    // Starts a test and a production gateway stand-in on free loopback ports and points the library at them.
    public class Gateways
    {
        public const string StoreKey = "0123456789abcdef0123456789abcdef";
        public const string AgentKey = "agentkey0123456789abcdef01234567";
        public readonly Gateway Test = Start("MYPAY_TEST_HOST", new Dictionary<string, string> { ["S001"] = StoreKey, ["A001"] = AgentKey });
        public readonly Gateway Production = Start("MYPAY_HOST", new Dictionary<string, string> { ["S001"] = StoreKey });

        private static Gateway Start(string setting, Dictionary<string, string> keys)
        {
            // Port 0 lets the operating system pick a free port. The probe is stopped so that the
            // Gateway can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable(setting, $"http://127.0.0.1:{port}");
            return new Gateway(port, keys);
        }
    }

    public class AlnoviopayTests : IClassFixture<Gateways>
    {
        private readonly Gateways gateways;

        public AlnoviopayTests(Gateways gateways) => this.gateways = gateways;

        /// <summary>
        /// The named method must take exactly these eight arguments in this order. The amount is
        /// always 100, which is why the tests assert a cost of 100m.
        /// </summary>
        private string Pay(string method, string orderId, string code, string storeId = "S001", string apKey = Gateways.StoreKey,
            string agentId = "", int agent = 0, int production = 0) =>
            (string)typeof(Alnoviopay).GetMethod(method).Invoke(new Alnoviopay(),
                new object[] { storeId, apKey, orderId, 100, code, agentId, agent, production });

        [Theory]
        [InlineData("tranLinePay", "LINEPAYOFF")]
        [InlineData("tranPiPay", "PIOFF")]
        [InlineData("tranTwPay", "TWPAYOFF")]
        [InlineData("tranPxPay", "PXPAYOFF")]
        [InlineData("tranJkoPay", "JKOOFF")]
        [InlineData("tranEasyWalletPay", "EASYWALLETOFF")]
        [InlineData("tranWeChatPay", "WECHATOFF")]
        [InlineData("tranAlipayPay", "ALIPAYOFF")]
        public void EachWalletChargeIsRecordedAndAnswered(string method, string pfn)
        {
            // For example, "250/transaction recorded/KEY/UID" splits into four parts. This works
            // because the message itself contains no '/'.
            string[] answer = Pay(method, "T-" + method, "CODE-" + pfn).Split('/');

            Assert.Equal(4, answer.Length);
            Assert.Equal("250", answer[0]);
            // Charges is keyed by the charge uid, so a charge recorded elsewhere throws
            // KeyNotFoundException here and fails the test.
            Charge charge = gateways.Test.Charges[answer[3]];
            Assert.Equal(answer[2], charge.Key);
            Assert.Equal("S001", charge.StoreUid);
            Assert.Equal("T-" + method, charge.OrderId);
            Assert.Equal(100m, charge.Cost);
            Assert.Equal(pfn, charge.Pfn);
            // Only the value of the first property in data_json is checked, not the property's
            // name.
            Assert.Equal("CODE-" + pfn, (string)JsonNode.Parse(charge.DataJson).AsObject().First().Value);
        }

        [Fact]
        public void RefundNeedsTheChargeKey()
        {
            string[] charge = Pay("tranLinePay", "T-refund", "LP1").Split('/');
            var pay = new Alnoviopay();

            Assert.Equal("B401/transaction key does not match",
                pay.tranReturnPay("S001", "wrong-key", Gateways.StoreKey, charge[3], 100, "", 0, 0));
            // A refund log that can't be written doesn't turn the completed refund into XXXX.
            File.Delete(@"c:\temp\return.txt");
            // A directory at the log's path makes writing the file fail. The finally block removes
            // it, because otherwise the File.Delete above would throw on the next run.
            Directory.CreateDirectory(@"c:\temp\return.txt");
            string[] refund;
            try
            {
                refund = pay.tranReturnPay("S001", charge[2], Gateways.StoreKey, charge[3], 100, "", 0, 0).Split('/');
            }
            finally
            {
                Directory.Delete(@"c:\temp\return.txt");
            }
            Assert.Equal(new[] { "B200", charge[2] }, new[] { refund[0], refund[2] });
            Assert.Equal(4, refund.Length);
            Assert.NotEmpty(refund[3]);
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(0, 1)]
        public void AgentModeAndProductionReachTheirGateway(int agent, int production)
        {
            // S777 is known to no gateway: in agent mode only agent_uid A001 and its key get through.
            string[] answer = agent == 1
                ? Pay("tranJkoPay", "T-agent", "JK1", "S777", Gateways.AgentKey, "A001", 1, production).Split('/')
                : Pay("tranTwPay", "T-production", "TW1", production: production).Split('/');

            Assert.Equal("250", answer[0]);
            Gateway reached = production == 1 ? gateways.Production : gateways.Test;
            Gateway other = production == 1 ? gateways.Test : gateways.Production;
            Assert.True(reached.Charges.ContainsKey(answer[3]));
            Assert.False(other.Charges.ContainsKey(answer[3]));
        }

        [Fact]
        public void KeyThatAesCannotUseGivesXXXX()
        {
            // "short-key" is 9 UTF-8 bytes, which is not a valid AES key length (16, 24 or 32),
            // and the test expects the method to return XXXX.
            Assert.Equal("XXXX", Pay("tranAlipayPay", "T-badkey", "AL1", apKey: "short-key"));
        }
    }
}
