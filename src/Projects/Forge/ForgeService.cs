using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services.Forge;

namespace BridaVan.Projects.Forge;

/// <summary>
/// TestForge / UiForge / ToolForge over agents: from a description, a file or a video it verifies,
/// asks only as much as is missing, generates, and saves — the user opens the result in BridaVan
/// Desktop and runs it.
///
/// Sessions live in the process: <c>start</c> enters <c>VerifyAsync</c> and returns at once,
/// <c>get</c> says which step the session is on, <c>answer</c> re-verifies with what the user
/// answered, and <c>save</c> writes the file and opens the next item.
/// </summary>
public sealed class ForgeService
{
    private const string VideoExtension = ".mp4";
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp"];

    private readonly IForgeModelClient _client;
    private readonly ModelPricingResolver _pricing;
    private readonly IForgeVideoPreparer _videoPreparer;
    private readonly IForgeEntitlements _entitlements;

    /// <summary>
    /// Sessions exist only in this process and are looked up by their exact id.
    /// </summary>
    private readonly ConcurrentDictionary<string, ForgeSession> _sessions = new(StringComparer.Ordinal);

    public ForgeService(
        IForgeModelClient client,
        ModelPricingResolver pricing,
        IForgeVideoPreparer videos,
        IForgeEntitlements entitlements)
    {
        this._client = client;
        this._pricing = pricing;
        this._videoPreparer = videos;
        this._entitlements = entitlements;
    }

    /// <summary>
    /// Opens a session and returns its id at once. The verdict follows in the background, so
    /// callers poll with <see cref="Get"/>. The arguments are checked here rather than behind it,
    /// since a request the service cannot use is no session to answer it with later.
    /// </summary>
    public string Start(
        ProjectRoot root,
        ForgeKind kind,
        string description,
        IReadOnlyList<string> files,
        string? exampleFolder = null,
        string? targetFile = null)
    {
        // These checks run before any session exists. A missing file or a video the user may not
        // send then fails the call itself, rather than a session failing later.
        var missing = files.FirstOrDefault(f => !System.IO.File.Exists(f));
        if (missing is not null)
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                $"There is no file {missing}. Name files by their absolute path.");

        // A video is recognized by its .mp4 extension alone, with case ignored.
        if (files.Any(IsVideo) && !_entitlements.VideoAllowed)
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotSignedIn,
                "A Forge takes a video only on the BridaVan Hub, whose model transcribes it. Ask the user to run 'bridavan login'.");

        var session = new ForgeSession(Guid.NewGuid().ToString("N"), root, kind,
            new ForgeInputs(description, files, exampleFolder, targetFile), ItemsOf(kind, files));

        this._sessions[session.Id] = session;
        // Start returns at once. Errors that Boundary tolerates land in the session as Failed, and
        // callers see them through Get.
        _ = Task.Run(() => VerifyAsync(session));

        return session.Id;
    }

    public ForgeSessionState Get(string id) => Find(id).State();

    /// <summary>
    /// Answers what was asked, or skips it, and verifies again: with the notes on what was asked,
    /// so the next idea does not restate it.
    /// </summary>
    public ForgeSessionState Answer(string id, string answer, bool skip)
    {
        var session = Find(id);

        if (skip)
        {
            // When Skip returns false the batch is over, so nothing is left to verify.
            if (!session.Skip())
            {
                return session.State();
            }
        }
        else if (!session.Answer(answer))
        {
            throw new ProjectOperationException(
                $"The Forge asks nothing now; it is {session.State().Step}.");
        }

        _ = Task.Run(() => VerifyAsync(session));
        return session.State();
    }

    /// <summary>
    /// Writes the result where it goes — a test, with its examples; the one file the user named,
    /// with its block added or replaced under the id; a <c>.cs</c> — and opens the next item. A UI
    /// Forge is refused while that file is open with unsaved changes.
    /// </summary>
    public async Task<ForgeSessionState> SaveAsync(string id, CancellationToken cancellationToken = default)
    {
        var session = Find(id);
        var generated = session.Generated
                        ?? throw new ProjectOperationException(
                            $"The Forge has no result to save; it is {session.State().Step}.");

        using var project = await Project.LoadAsync(session.Root.Path, cancellationToken: cancellationToken);
        string savedTo;
        switch (generated)
        {
            case GeneratedTest test:
                savedTo = (await ForgeResults.WriteTestAsync(project, session.CurrentItem, test)).RelativePath;
                break;
            case GeneratedUiSection section:
                savedTo = await SaveUiAsync(project, session.Inputs.TargetFile, section);
                break;
            case GeneratedCustomTool tool:
                savedTo = (await ForgeResults.WriteToolAsync(project, tool.FileName, tool.CsharpSource)).RelativePath;
                break;
            default:
                throw new ProjectOperationException("The Forge's result is of no kind it can save.");
        }

        // A next item starts verifying only when Saved reports one waiting. After the last item
        // the session simply stays Saved.
        if (session.Saved(savedTo))
        {
            // The next item's verdict reads what was just written.
            _ = Task.Run(() => this.VerifyAsync(session));
        }

        return session.State();
    }

    private static async Task<string> SaveUiAsync(Project project, string? targetFile, GeneratedUiSection section)
    {
        var target = ForgeResults.UiFileOf(project, targetFile);
        // The unsaved-changes check applies only when the target UI file already exists in the
        // project.
        if (target is not null && target.HasDraft)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.UnsavedDraft,
                $"'{target.RelativePath}' has unsaved changes in BridaVan Desktop. Ask the user to save or discard them, then save again.");
        }

        return (await ForgeResults.WriteUiSectionsAsync(project, targetFile, [section.Markdown]))
            .Item1.RelativePath;
    }

    public ForgeSessionState Discard(string id)
    {
        var session = Find(id);
        session.Discard();
        return session.State();
    }

    private async Task VerifyAsync(ForgeSession session)
    {
        var pass = session.Pass;
        try
        {
            // The verdict and the generation share this one load of the project.
            using var project = await Project.LoadAsync(session.Root.Path);

            var verdict = await VerdictAsync(session, project);
            if (!session.Verified(verdict, pass))
            {
                return;
            }

            session.Generating(pass);
            session.Done(await GenerateAsync(session, project), pass);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            session.Fail(e.Message, pass);
        }
    }

    private async Task<ForgeVerdict> VerdictAsync(ForgeSession session, Project project) => session.Kind switch
    {
        ForgeKind.Test => await new TestForgeGenerator(this._client, this._pricing)
            .VerifyAsync(await this.TestRequestAsync(session, project)),
        ForgeKind.Prompt => await new UiPromptGenerator(this._client, this._pricing)
            .VerifyAsync(await this.PromptRequestAsync(session)),
        _ => await this.ToolGenerator(session).VerifyAsync(await this.ToolRequestAsync(session))
    };

    private async Task<object> GenerateAsync(ForgeSession session, Project project) => session.Kind switch
    {
        ForgeKind.Test =>
            await new TestForgeGenerator(this._client, this._pricing)
                .GenerateAsync(await this.TestRequestAsync(session, project)),
        ForgeKind.Prompt =>
            await new UiPromptGenerator(this._client, this._pricing).GenerateSectionAsync(await this.PromptRequestAsync(session)),
        _ => Compiled(await this.ToolGenerator(session).GenerateAsync(await this.ToolRequestAsync(session)))
    };

    private CustomToolGenerator ToolGenerator(ForgeSession session) =>
        new(_client, _pricing, new CustomToolCompiler(new FixedProjectScope(session.Root.Path)));

    private static GeneratedCustomTool Compiled(GeneratedCustomTool tool)
    {
        if (!tool.Compiled)
            throw new ProjectOperationException(
                $"ToolForge's tool does not compile, so it was not kept: {string.Join("; ", tool.CompileErrors ?? [])}");

        return tool;
    }

    private async Task<TestForgeRequest> TestRequestAsync(ForgeSession session, Project project)
    {
        var item = session.CurrentItem;
        var video = item.Kind == TestForgeInputKind.Video
            ? await session.VideoAsync(item.SourcePath, p => _videoPreparer.PrepareAsync(p))
            : ForgeVideo.None;

        var context = await TestForgeContextResolver.ResolveAsync(project);
        // Setup steps depend on where this item's test would go, so they are resolved again for
        // each item.
        context = context with { SetupSteps = TestForgeContextResolver.ResolveSetupSteps(project, item.SuggestedTestPath()) };
        return new TestForgeRequest(item, video, session.Inputs.Description, session.Rounds(), context);
    }

    private async Task<UiPromptRequest> PromptRequestAsync(ForgeSession session) => new(
        await session.AttachmentsAsync(path => this.AttachmentAsync(path, session)),
        session.Inputs.Description, session.Rounds());

    private async Task<CustomToolRequest> ToolRequestAsync(ForgeSession session)
    {
        var description = session.Inputs.Description;
        var examples = session.Inputs.ExampleFolder is null
            ? ExampleSource.None
            : await ExampleSourceReader.ReadAsync(session.Inputs.ExampleFolder);

        return new(
            description,
            examples,
            await session.AttachmentsAsync(path => this.AttachmentAsync(path, session)),
            session.Rounds());
    }

    /// <summary>
    /// Settles what an attachment is: an image becomes a screenshot, a video is the session's,
    /// and anything else is read as text.
    /// </summary>
    private async Task<ForgeAttachment> AttachmentAsync(string path, ForgeSession session)
    {
        var name = Path.GetFileName(path);
        var bytes = new FileInfo(path).Length;

        if (IsVideo(path))
        {
            return new VideoAttachment(
                name,
                bytes,
                await session.VideoAsync(path, p => this._videoPreparer.PrepareAsync(p)));
        }

        var extension = Path.GetExtension(path).ToLowerInvariant();

        if (ImageExtensions.Contains(extension))
        {
            // .jpg and .jpeg both map to image/jpeg. The other extensions map to image/ plus the
            // extension without its dot, as in .webp giving image/webp.
            var mimeType = extension is ".jpg" or ".jpeg"
                ? "image/jpeg"
                : "image/" + extension[1..];

            return new ImageAttachment(
                name,
                bytes,
                new UiScreenshot(Convert.ToBase64String(await System.IO.File.ReadAllBytesAsync(path)), mimeType));
        }

        return new TextAttachment(name, bytes, await System.IO.File.ReadAllTextAsync(path));
    }

    private static bool IsVideo(string path) =>
        string.Equals(Path.GetExtension(path), VideoExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What a test is generated from. A UI Forge and a ToolForge generate once, from the
    /// description alone, as does a test without files; otherwise each file is one test.
    /// </summary>
    private static IReadOnlyList<TestForgeItem> ItemsOf(ForgeKind kind, IReadOnlyList<string> files)
    {
        // A UI or Tool Forge always has exactly one item. Its files reach the model as attachments
        // instead, so the item list is never empty.
        if (kind != ForgeKind.Test || files.Count == 0)
            return [TestForgeItem.FromDescription()];

        return files.Select(path =>
        {
            var file = Path.GetFileName(path);
            var extension = Path.GetExtension(path).ToLowerInvariant();

            // The extension is lower-cased first, so .PDF and .MP4 are accepted too.
            var fileKind = extension switch
            {
                ".pdf" => TestForgeInputKind.Pdf,
                ".csv" => TestForgeInputKind.Csv,
                ".mp4" => TestForgeInputKind.Video,
                _ => throw ProjectOperationException.Refused(
                    ProjectRefusal.NotFound,
                    $"TestForge takes PDFs, CSVs and .mp4 videos, not {Path.GetFileName(path)}.")
            };

            return new TestForgeItem(file, fileKind, path);
        }).ToList();
    }

    private ForgeSession Find(string id) =>
        this._sessions.GetValueOrDefault(id)
        ?? throw ProjectOperationException.Refused(
            ProjectRefusal.NotFound,
            $"There is no Forge session '{id}' in this session of bridavan mcp. Sessions end with it; start the Forge again.");
}

/// <summary>
/// One Forge running, and where it is: a session records <see cref="Rounds"/> as they are
/// answered, and goes from one file of the batch to the next on saving or skipping. A lock is
/// enough because at most one verification runs at a time: <c>start</c> verifies the first file,
/// and every later one follows an answer or save made after the previous one's verdict came back.
/// </summary>
sealed class ForgeSession
{
    private readonly Lock _gate = new();
    private readonly List<ForgeRound> _rounds = [];
    private readonly IReadOnlyList<TestForgeItem> _items;
    private readonly ConcurrentDictionary<string, Task<ForgeVideo>> _videos = new(StringComparer.Ordinal);
    private Task<IReadOnlyList<ForgeAttachment>>? _attachments;

    private int _index;
    private int _pass;
    private ForgeStep _step;
    private ForgeVerdict? _verdict;
    private object? _generated;
    private string? _savedTo;
    private string? _problem;

    public ForgeSession(
        string id,
        ProjectRoot root,
        ForgeKind kind,
        ForgeInputs inputs,
        IReadOnlyList<TestForgeItem> items)
    {
        this.Id = id;
        this.Root = root;
        this.Kind = kind;
        this.Inputs = inputs;
        this._items = items;
    }

    public string Id { get; }
    public ProjectRoot Root { get; }
    public ForgeKind Kind { get; }
    public ForgeInputs Inputs { get; }

    public TestForgeItem CurrentItem
    {
        get
        {
            using var scope = this._gate.EnterScope();
            // _index stays below the item count, because Next checks the bound before it
            // increments.
            return this._items[this._index];
        }
    }

    public object? Generated
    {
        get
        {
            using var scope = this._gate.EnterScope();
            // The result is returned only while Done. A result left from a step that later failed
            // or was discarded is never saved.
            return this._step == ForgeStep.Done ? this._generated : null;
        }
    }

    public ForgeSessionState State()
    {
        using var scope = this._gate.EnterScope();
        return new ForgeSessionState(
            this.Id,
            this.Kind,
            this._step,
            this._verdict?.Understanding,
            this._step == ForgeStep.NeedsAnswers ? this._verdict?.MissingInfo : null,
            this._step == ForgeStep.Done ? TextOf(this._generated) : null,
            this._savedTo,
            this._problem,
            this._index + 1,
            this._items.Count);
    }

    /// <summary>Counts the items the session has moved to.</summary>
    public int Pass
    {
        get
        {
            using var scope = this._gate.EnterScope();
            return this._pass;
        }
    }

    public bool Verified(ForgeVerdict verdict, int pass)
    {
        using var scope = this._gate.EnterScope();
        return pass == this._pass && this.Verified(verdict);
    }

    public void Generating(int pass)
    {
        using var scope = this._gate.EnterScope();
        if (pass == this._pass)
        {
            this.Generating();
        }
    }

    public void Done(object generated, int pass)
    {
        using var scope = this._gate.EnterScope();
        if (pass == this._pass)
        {
            this.Done(generated);
        }
    }

    public void Fail(string problem, int pass)
    {
        using var scope = this._gate.EnterScope();
        if (pass == this._pass)
        {
            this.Fail(problem);
        }
    }

    public IReadOnlyList<ForgeRound> Rounds()
    {
        using var scope = this._gate.EnterScope();
        // A copy is returned, so callers never see rounds that are added or cleared later.
        return this._rounds.ToArray();
    }

    /// <summary>Whether this item's file should be generated now: the lead model says so.</summary>
    public bool Verified(ForgeVerdict verdict)
    {
        using var scope = this._gate.EnterScope();
        // A verdict that arrives after a discard, skip or save has moved the session on is
        // dropped. This keeps a stale verdict from overwriting the newer step.
        if (this._step != ForgeStep.Verifying)
        {
            return false;
        }

        this._verdict = verdict;
        // Ready keeps the step at Verifying on purpose, because Generating() only moves the
        // session forward from Verifying. Any other status leaves the verification loop here.
        this._step = verdict.Status switch
        {
            VerdictStatus.Ready => ForgeStep.Verifying,
            VerdictStatus.NeedsMoreInfo => ForgeStep.NeedsAnswers,
            _ => ForgeStep.Rejected
        };
        if (this._step == ForgeStep.Rejected)
        {
            this._problem = verdict.Status == VerdictStatus.AgentTask
                ? $"This is a task for the agent of a run, not a test or tool: {verdict.AgentSteps}"
                : verdict.RejectionReason;
        }

        return verdict.Status == VerdictStatus.Ready;
    }

    public void Generating() => this.Move(ForgeStep.Verifying, ForgeStep.Generating);

    public void Done(object generated)
    {
        using var scope = this._gate.EnterScope();
        // Generation that finishes after a discard or a failure leaves the step as it is. A result
        // that comes in late is thrown away.
        if (this._step != ForgeStep.Generating)
        {
            return;
        }

        this._generated = generated;
        this._step = ForgeStep.Done;
    }

    public void Fail(string problem)
    {
        using var scope = this._gate.EnterScope();
        // A failure that comes in late never turns a finished session back into Failed. Any
        // earlier step can still fail, including one that is already Done.
        if (this._step is ForgeStep.Saved or ForgeStep.Discarded)
        {
            return;
        }

        this._problem = problem;
        this._step = ForgeStep.Failed;
    }

    /// <summary>True when the answer could be recorded.</summary>
    public bool Answer(string answer)
    {
        using var scope = this._gate.EnterScope();
        if (this._step != ForgeStep.NeedsAnswers || this._verdict is not { } verdict)
        {
            return false;
        }

        this._rounds.Add(new ForgeRound(verdict, answer));
        // The step goes back to Verifying before the caller starts VerifyAsync, so Verified
        // accepts the new verdict.
        this._step = ForgeStep.Verifying;
        return true;
    }

    /// <summary>
    /// Moves past the current item without writing it. True when another item is waiting to be
    /// verified; false when the Forge is over.
    /// </summary>
    public bool Skip()
    {
        using var scope = this._gate.EnterScope();
        return this.Next();
    }

    /// <summary>
    /// Records the file just written, marks the session Saved on the last item, and otherwise
    /// moves to the next one. True when another item is waiting to be verified.
    /// </summary>
    public bool Saved(string savedTo)
    {
        using var scope = this._gate.EnterScope();
        this._savedTo = savedTo;
        return this.Next();
    }

    public void Discard()
    {
        using var scope = this._gate.EnterScope();
        // Discard is allowed from any step. Any verification still running then finds the step
        // changed, and its result is ignored.
        this._step = ForgeStep.Discarded;
    }

    /// <summary>
    /// The source's video, prepared once and shared by every verdict and generation that needs it.
    /// </summary>
    public Task<ForgeVideo> VideoAsync(string path, Func<string, Task<ForgeVideo>> prepare) =>
        this._videos.GetOrAdd(path, prepare);

    /// <summary>The inputs' files, read once for the same reason as the video.</summary>
    public Task<IReadOnlyList<ForgeAttachment>> AttachmentsAsync(Func<string, Task<ForgeAttachment>> read)
    {
        using var scope = this._gate.EnterScope();
        // The read is started under the lock and cached, so every verdict and generation round
        // shares the one read.
        return this._attachments ??= this.ReadAllAsync(read);
    }

    private async Task<IReadOnlyList<ForgeAttachment>> ReadAllAsync(Func<string, Task<ForgeAttachment>> read)
    {
        var attachments = new List<ForgeAttachment>();
        // At most 30 files are attached. Any further files are never read.
        foreach (var path in this.Inputs.Files.Take(30))
        {
            attachments.Add(await read(path));
        }

        return attachments;
    }

    private bool Next()
    {
        if (this._index + 1 >= this._items.Count)
        {
            // On the last item the session ends as Saved when any item of the batch was written,
            // since _savedTo carries over from item to item. If none was written it ends as
            // Discarded. For example, saving the first of two files and skipping the second ends
            // as Saved.
            this._step = this._savedTo is null ? ForgeStep.Discarded : ForgeStep.Saved;
            return false;
        }

        this._index++;
        this._pass++;
        // The rounds, the verdict and the result belong to the previous file. They are cleared so
        // the next file's verdict does not answer questions about another file.
        this._rounds.Clear();
        this._verdict = null;
        this._generated = null;
        this._step = ForgeStep.Verifying;
        return true;
    }

    private void Move(ForgeStep from, ForgeStep to)
    {
        using var scope = this._gate.EnterScope();
        if (this._step == from)
        {
            this._step = to;
        }
    }

    private static string? TextOf(object? generated) => generated switch
    {
        GeneratedTest test => test.Markdown,
        GeneratedUiSection section => section.Markdown,
        GeneratedCustomTool tool => tool.CsharpSource,
        _ => null
    };
}
