using System.Text;
using System.Xml;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>One <c>&lt;testsuite&gt;</c> of a JUnit document.</summary>
public sealed record JUnitSuite(
    string Name,
    DateTimeOffset? Timestamp,
    IReadOnlyList<JUnitCase> Cases,
    IReadOnlyList<KeyValuePair<string, string>>? Properties = null);

/// <summary>
/// Renders the JUnit XML that CI systems understand (GitLab, GitHub, CircleCI, Jenkins): the
/// universal currency for "which tests failed where". Plain <c>XmlWriter</c> output of reasons,
/// timings and attachment markers.
/// </summary>
public static class JUnitXml
{
    private const int SurrogatePair = 2;

    /// <summary>Renders <paramref name="suites"/> as one JUnit <c>&lt;testsuites&gt;</c> document.</summary>
    public static string Write(string name, IEnumerable<JUnitSuite> suites)
    {
        var all = suites.ToList();
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
        };
        using var buffer = new MemoryStream();
        using (var xml = XmlWriter.Create(buffer, settings))
        {
            xml.WriteStartDocument();
            xml.WriteStartElement("testsuites");
            xml.WriteAttributeString("name", Clean(name));
            // The root counts span every case of every suite, so they equal the sums of the
            // per-suite counts.
            WriteCounts(xml, all.SelectMany(s => s.Cases).ToList());
            foreach (var suite in all)
            {
                WriteSuite(xml, suite);
            }

            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        // Read only after the writer is disposed, so its buffered output has been flushed; the
        // UTF8Encoding(false) setting keeps a byte-order mark out of the buffer.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static void WriteSuite(XmlWriter xml, JUnitSuite suite)
    {
        xml.WriteStartElement("testsuite");
        xml.WriteAttributeString("name", Clean(suite.Name));
        WriteCounts(xml, suite.Cases);
        if (suite.Timestamp is { } timestamp)
        {
            // Written in UTC with no offset or fraction, for example 2024-03-05T14:07:09.
            xml.WriteAttributeString(
                "timestamp",
                timestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture));
        }

        // Properties with a null or empty value are dropped, and an empty list writes no
        // properties element at all.
        var properties = suite.Properties?.Where(p => !string.IsNullOrEmpty(p.Value)).ToList() ?? [];
        if (properties.Count > 0)
        {
            xml.WriteStartElement("properties");
            foreach (var (key, value) in properties)
            {
                xml.WriteStartElement("property");
                xml.WriteAttributeString("name", Clean(key));
                xml.WriteAttributeString("value", Clean(value));
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }

        foreach (var test in suite.Cases)
        {
            WriteCase(xml, test);
        }

        xml.WriteEndElement();
    }

    private static void WriteCase(XmlWriter xml, JUnitCase test)
    {
        xml.WriteStartElement("testcase");
        xml.WriteAttributeString("name", Clean(test.Name));
        xml.WriteAttributeString("classname", Clean(test.ClassName));
        xml.WriteAttributeString("time", Seconds(test.Duration));

        // Reason is cleaned before trimming, so a reason holding only whitespace or non-XML chars
        // becomes empty and the fallback message is used.
        var reason = Clean(test.Reason ?? "").Trim();
        switch (OutcomeOf(test.Status))
        {
            case Outcome.Failure:
                WriteResult(xml, "failure", reason, test.Status, "The test failed.");
                break;
            case Outcome.Error:
                // The type attribute must be non-null; a missing status becomes "no status".
                WriteResult(
                    xml,
                    "error",
                    reason,
                    test.Status ?? "no status",
                    $"The test reached no verdict: {test.Status ?? "nothing was recorded"}.");
                break;
            case Outcome.Skipped:
                xml.WriteStartElement("skipped");
                // With no reason the message is the status plus a period, for example "SKIPPED.".
                xml.WriteAttributeString("message", reason.Length > 0 ? reason : $"{test.Status}.");
                xml.WriteEndElement();
                break;
        }

        var output = SystemOut(test);
        if (output.Length > 0)
        {
            xml.WriteElementString("system-out", output);
        }

        xml.WriteEndElement();
    }

    /// <summary><c>failure</c> and <c>error</c> share one shape: a message, the status, the why.</summary>
    private static void WriteResult(XmlWriter xml, string element, string reason, string status, string fallback)
    {
        xml.WriteStartElement(element);
        // Only the first line goes in the attribute; the full reason follows as element text.
        xml.WriteAttributeString("message", reason.Length > 0 ? FirstLine(reason) : fallback);
        xml.WriteAttributeString("type", status);
        if (reason.Length > 0)
        {
            xml.WriteString(reason);
        }

        xml.WriteEndElement();
    }

    /// <summary>The captured channel plus one marker line per attachment.</summary>
    private static string SystemOut(JUnitCase test)
    {
        var blocks = new List<string>();
        if (!string.IsNullOrWhiteSpace(test.SystemOut))
        {
            blocks.Add(Clean(test.SystemOut));
        }

        foreach (var attachment in test.Attachments ?? [])
        {
            // One marker line per attachment, after any captured output, joined by \n; with
            // neither, no system-out element is written.
            blocks.Add($"[[ATTACHMENT|{Clean(attachment)}]]");
        }

        return string.Join("\n", blocks);
    }

    private static void WriteCounts(XmlWriter xml, IReadOnlyList<JUnitCase> cases)
    {
        xml.WriteAttributeString("tests", Count(cases.Count));
        xml.WriteAttributeString("failures", Count(cases.Count(c => OutcomeOf(c.Status) == Outcome.Failure)));
        xml.WriteAttributeString("errors", Count(cases.Count(c => OutcomeOf(c.Status) == Outcome.Error)));
        xml.WriteAttributeString("skipped", Count(cases.Count(c => OutcomeOf(c.Status) == Outcome.Skipped)));
        xml.WriteAttributeString(
            "time",
            Seconds(TimeSpan.FromTicks(cases.Sum(c => c.Duration?.Ticks ?? 0))));
    }

    private static Outcome OutcomeOf(string? status)
    {
        if (TestResultStatus.IsPassing(status))
        {
            return Outcome.Passed;
        }

        if (status == "FAILED")
        {
            return Outcome.Failure;
        }

        // CANCELLED and NOT_YET_STARTED mean the test reached no verdict: broken, not merely skipped
        return TestResultStatus.IsConclusive(status) != false && TestResultStatus.Normalize(status) is not null
            ? Outcome.Skipped
            : Outcome.Error;
    }

    private static string Count(int count) => count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to three decimals, invariant culture: 1.5 s gives "1.5", 2 ms gives "0.002", null gives
    /// "0".
    /// </summary>
    private static string Seconds(TimeSpan? duration)
        => (duration ?? TimeSpan.Zero).TotalSeconds
            .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private static string FirstLine(string text)
    {
        var newline = text.IndexOf('\n', StringComparison.Ordinal);
        // A CRLF line ending leaves a trailing \r, which is trimmed.
        return (newline < 0 ? text : text[..newline]).TrimEnd('\r');
    }

    /// <summary>Drops the characters XML 1.0 cannot carry (NUL bytes in a traceback), which the writer would throw on.</summary>
    private static string Clean(string text)
    {
        // The common case returns the input as is, with no builder allocated.
        if (text.All(XmlConvert.IsXmlChar))
        {
            return text;
        }

        var builder = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            if (XmlConvert.IsXmlChar(text[index]))
            {
                builder.Append(text[index]);
                index++;
            }
            else if (index + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[index + 1], text[index]))
            {
                builder.Append(text, index, SurrogatePair);
                index += SurrogatePair;
            }
            else
            {
                index++;
            }
        }

        return builder.ToString();
    }

    private enum Outcome { Passed, Failure, Error, Skipped }
}
