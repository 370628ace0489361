using System.Globalization;
using System.Text;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// The shell script that carries out an update on a Mac, once the running process has
/// exited: it stages the downloaded copy, checks its signature, and only then swaps it in.
/// </summary>
public static class MacApplyScript
{
    /// <summary>A poll for the exited process stops after this long (0049).</summary>
    public const int ExitWaitSeconds = 90;

    /// <summary>Moving the installed version keeps trying while its files are locked.</summary>
    public const int LockRetrySeconds = 10;

    /// <summary>The tool the staged copy's signature is checked with.</summary>
    public const string CodesignPath = "/usr/bin/codesign";

    /// <summary>The tool the staged copy is assessed as distributable with.</summary>
    public const string SpctlPath = "/usr/sbin/spctl";

    /// <summary>Opens the installed version once the swap is done.</summary>
    public const string OpenPath = "/usr/bin/open";

    private const string DittoPath = "/usr/bin/ditto";

    /// <summary>Builds the script.</summary>
    /// <param name="parameters">What the update needs to know.</param>
    public static string Build(Parameters parameters)
    {
        // The trailing separator is trimmed so GetFileName yields the bundle name, e.g.
        // "/Applications/X.app/" gives "X.app".
        var bundle = Path.TrimEndingDirectorySeparator(parameters.BundlePath);
        var name = Path.GetFileName(bundle);
        var folder = UpdateFolder.For(bundle);
        // Staged and old copies keep the bundle's own name, so each swap is a plain rename within
        // the update folder.
        var staged = Path.Combine(folder, "new", name);
        var old = Path.Combine(folder, "old", name);

        var script = new StringBuilder();
        // The script waits up to ExitWaitSeconds for the app to exit, then swaps only after
        // unpacking, codesign and spctl all pass; if the new copy cannot move in, the old one is
        // moved back and relaunched.
        script.Append(
            CultureInfo.InvariantCulture,
            $$"""
              #!/bin/sh
              # BridaVan Desktop update: stage, check, swap (docs/design/0049-updates-replace-the-installation.md).
              pid={{parameters.ProcessId}}
              zip={{Quote(parameters.ZipPath)}}
              app={{Quote(bundle)}}
              upd={{Quote(folder)}}
              staged={{Quote(staged)}}
              old={{Quote(old)}}
              log={{Quote(parameters.LogPath)}}

              # A log that cannot be written must not end the script: the app has already quit,
              # and only this script relaunches it. (A failed redirection on a special built-in
              # such as exec or : ends sh, so the probe is /usr/bin/true.)
              /bin/mkdir -p "$(/usr/bin/dirname "$log")" 2>/dev/null
              if /usr/bin/true 2>/dev/null > "$log"; then exec >> "$log" 2>&1; else exec > /dev/null 2>&1; fi
              note() { printf '%s %s\n' "$(/bin/date -u +%Y-%m-%dT%H:%M:%SZ)" "$1"; }
              give_up() { note "$1; the installed version stays"; /bin/rm -rf "$upd"; {{OpenPath}} "$app"; exit 1; }

              i=0
              while /bin/kill -0 "$pid" 2>/dev/null; do
                i=$((i + 1))
                if [ "$i" -ge {{ExitWaitSeconds}} ]; then note "the app did not exit within {{ExitWaitSeconds}} s"; exit 1; fi
                /bin/sleep 1
              done

              /bin/rm -rf "$upd" && /bin/mkdir -p "$upd/{{UpdateFolder.NewName}}" "$upd/{{UpdateFolder.OldName}}" || give_up "could not create $upd"
              {{DittoPath}} -x -k "$zip" "$upd/{{UpdateFolder.NewName}}" || give_up "could not unpack the update"
              [ -d "$staged" ] || give_up "the update holds no {{name}}"
              {{CodesignPath}} --verify --deep --strict "$staged" || give_up "the new version's signature does not verify"
              {{SpctlPath}} -a "$staged" || give_up "Gatekeeper rejects the new version"
              note "staged and checked"

              i=0
              until /bin/mv "$app" "$old"; do
                i=$((i + 1))
                if [ "$i" -ge {{LockRetrySeconds}} ]; then give_up "the installed version could not be moved"; fi
                /bin/sleep 1
              done
              if ! /bin/mv "$staged" "$app"; then
                if /bin/mv "$old" "$app"; then give_up "the new version could not be moved into place"; fi
                note "the new version could not be moved into place, and the installed one could not be moved back: it is in $old"
                exit 1
              fi
              note "swapped"

              {{OpenPath}} "$app"
              /bin/rm -rf "$upd"
              note "done"
              """);
        // A final newline lets sh read the last command as a complete line.
        script.Append('\n');
        return script.ToString();
    }

    // Single quotes are the only form that survives a path full of spaces and umlauts.
    private static string Quote(string value)
    {
        // Each embedded quote becomes close-quote, escaped quote, reopen, e.g. it's becomes
        // 'it'\''s'.
        return "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
    }

    /// <summary>What applying an update needs to know.</summary>
    public sealed record Parameters(int ProcessId, string ZipPath, string BundlePath, string LogPath);
}
