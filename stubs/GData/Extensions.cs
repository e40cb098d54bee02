// Stand-in for Google.GData.Extensions (no NuGet package serves it): the gd:where and gd:when
// elements that GoogleHelper fills.
using System;

namespace Google.GData.Extensions
{
    public class Where
    {
        public Where()
        {
        }

        public Where(string rel, string label, string value)
        {
            Rel = rel;
            Label = label;
            ValueString = value;
        }

        public string Rel { get; set; }
        public string Label { get; set; }
        public string ValueString { get; set; }
    }

    public class When
    {
        public When(DateTime start, DateTime end)
        {
            StartTime = start;
            EndTime = end;
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
