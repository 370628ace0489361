using BridaVan.Operations.Run.Services.Forge;
using BridaVan.TestCenter.Services.Forge;
using Xunit;

namespace BridaVan.Tests.Runs;

/// <summary>How the test and tool forge (039) reads a model's verdict and names a generated tool's file.</summary>
public sealed class ForgeParsingTests
{
    [Fact]
    public void A_verdict_is_read_from_a_fenced_reply_with_an_unknown_status_asking_for_more_and_the_old_flag_counting_only_without_status()
    {
        // The JSON is found inside a fenced block after prose, and the status is trimmed before
        // matching.
        var ready = ForgeParsing.ParseVerdict("Here it is:\n```json\n{\"status\": \" Ready \", \"understanding\": \"log in\"}\n```");
        Assert.Equal((VerdictStatus.Ready, "log in"), (ready.status, ready.understanding));

        // An unknown status reads as NeedsMoreInfo, and "sufficient" is ignored once a status is
        // present.
        Assert.Equal(VerdictStatus.NeedsMoreInfo, ForgeParsing.ParseVerdict("{\"status\": \"maybe\", \"sufficient\": true}").status);
        // With no status, "sufficient" decides, even when it is written as the string "true".
        Assert.Equal(VerdictStatus.Ready, ForgeParsing.ParseVerdict("{\"sufficient\": \"true\"}").status);
        Assert.Throws<InvalidOperationException>(() => ForgeParsing.ParseVerdict("I cannot help with that."));
    }

    [Fact]
    public void A_generated_tools_file_name_stays_in_its_folder_in_snake_case_and_never_starts_with_a_digit()
    {
        // Folder parts are dropped and PascalCase becomes snake_case: "../../x/ColorPicker.cs"
        // gives "color_picker.cs".
        Assert.Equal("color_picker.cs", ForgeParsing.SanitizeToolFileName("../../x/ColorPicker.cs"));
        // A leading digit gets a "tool_" prefix and spaces become underscores.
        Assert.Equal("tool_3d_view.cs", ForgeParsing.SanitizeToolFileName("3d view"));
        Assert.Equal("generated_tool.cs", ForgeParsing.SanitizeToolFileName("***"));
    }

    [Fact]
    public async Task Two_inputs_of_the_same_name_each_keep_their_own_copy()
    {
        var temp = Directory.CreateTempSubdirectory("bridavan-forge-").FullName;
        try
        {
            // Both folders hold a file named steps.csv; each item must read back its own text, so
            // neither overwrote the other.
            foreach (var (folder, text) in new[] { ("first", "a,b\n1,2\n"), ("second", "c,d\n3,4\n") })
            {
                Directory.CreateDirectory(Path.Combine(temp, folder));
                System.IO.File.WriteAllText(Path.Combine(temp, folder, "steps.csv"), text);
            }

            using var ingestion = new TestForgeIngestion();
            await ingestion.AddFolderAsync(Path.Combine(temp, "first"));
            await ingestion.AddFolderAsync(Path.Combine(temp, "second"));

            Assert.Equal(["a,b\n1,2\n", "c,d\n3,4\n"], ingestion.Items.Select(i => System.IO.File.ReadAllText(i.SourcePath)));
        }
        finally
        {
            Directory.Delete(temp, true);
        }
    }
}
