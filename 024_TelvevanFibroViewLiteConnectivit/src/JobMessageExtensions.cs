/*
 * Extension methods that take typed items out of a job message's Data dictionary and render text
 * templates against that dictionary with DotLiquid. Each TryGet method checks one fixed key and
 * casts with as. It returns false both when the key is missing and when the value has another
 * type.
 */
using System;
using System.Collections.Generic;
using DotLiquid;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
    public static class JobMessageExtensions
    {
        public static bool TryGetExam(this JobMessage msg , out Exam exam)
        {
            exam = null;
            if (msg.Data.ContainsKey("EXAM"))
            {
                 exam = msg.Data["EXAM"] as Exam;
                 return exam != null;
            }

            return false;
        }

        public static bool TryGetWorklist(this JobMessage msg, out Worklist wl)
        {
            wl = null;
            if (msg.Data.ContainsKey("WORKLIST"))
            {
                wl = msg.Data["WORKLIST"] as Worklist;
                return wl != null;
            }

            return false;
        }

        public static bool TryGetLinkedMessage(this JobMessage msg, out MessageData m)
        {
            m= null;
            if (msg.Data.ContainsKey("MESSAGEDATA"))
            {
                m = msg.Data["MESSAGEDATA"] as MessageData;
                return m != null;
            }

            return false;
        }



        public static string Compile(this JobMessage msg , string input)
        {
            // Null or empty input is rejected, and a message with no Data gets its input back
            // unrendered.
            if (string.IsNullOrEmpty(input))
                throw new ArgumentNullException(nameof(input));

            if (msg.Data == null)
                return input;

            return ParseDotLiquidData(input, msg.Data);
        }

        private static string ParseDotLiquidData(string src, IDictionary<string, object> data)
        {
            var template = Template.Parse(src);
            // Each Data entry becomes a template variable, so "Exam {{ ID }}" with Data holding ID
            // = 7 renders as "Exam 7".
            return template.Render(Hash.FromDictionary(data));
        }
    }
}
