/*
 * Checks BradaLix code with two tests. BS004MessageHandler's Build turns a command dictionary into
 * a message that its own Parse reads back into a dynamic object. The FindAttribute extension finds
 * an attribute through a path whose filter value contains a slash.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Telvevan.External.BradaLix;
using Xunit;

namespace Telvevan.Connectivity.Tests
{
    public class BradaLixHandlerTests
    {
        [Fact]
        public void Bs004BuildsAnOrderStatusMessageThatItsParseReadsBack()
        {
            var handler = new BS004MessageHandler();
            var data = new Dictionary<string, object>
            {
                ["COMMANDTYPE"] = 6,
                ["EXAM"] = new { ExamUID = "EX-1" },
                ["MESSAGEDATA"] = new Dictionary<string, object>
                {
                    ["患者ID"] = "P-7",
                    ["就诊号"] = "V-3",
                    ["申请单"] = new[] { new { 检查申请单编号 = "A-1", 医嘱 = new[] { new { 医嘱号 = "O-9" } } } },
                },
            };

            // Round trip: the parsed object is read through dynamic member names that match the
            // message's field names.
            dynamic parsed = handler.Parse(handler.Build(data));

            Assert.Equal("P-7", (string)parsed.患者ID);
            Assert.Equal("V-3", (string)parsed.就诊号);
            Assert.Equal("O-9", (string)parsed.医嘱[0].医嘱号);
            // This status code is not in the input data, so Build is expected to supply "73"
            // itself.
            Assert.Equal("73", (string)parsed.医嘱[0].医嘱执行状态编码);
        }

        [Fact]
        public void FindAttribute_KeepsASlashInsideAnAttributeFilter()
        {
            var doc = XDocument.Parse("<root xmlns=\"urn:hl7-org:v3\"><referenceritem origmediatype=\"application/xml\"><reference value=\"R-1\"/></referenceritem></root>");

            // The filter value application/xml holds a slash that must not split the path, and the
            // document's default namespace must not stop the unprefixed names from matching.
            Assert.Equal("R-1", doc.Root.FindAttribute("referenceritem[origmediatype=application/xml]/reference", "value"));
        }
    }
}
