namespace BridaVan.Caching;

/// <summary>
/// Prompt texts sent to the model. The tags, tool names and argument keys they name are matched
/// literally by the model, so renaming a speaker, tool or key here without changing its handler
/// breaks replay.
/// </summary>
public static class CachePrompts
{
    /// <summary>
    /// Tells the model to switch to CacheExecutor before any other action when a trajectory block
    /// is present. Placeholders use doubled braces, so a required date parameter appears as
    /// {{current_date}}, and start_from_step_index is taken from the pause message rather than
    /// computed by the model.
    /// </summary>
    public const string CacheUsePrompt = @"<TRAJECTORY_USE>
CRITICAL: When a cached trajectory is available for this task, its details are provided directly in the conversation inside a <CACHED_TRAJECTORY_AVAILABLE> block (trajectory_file path and required parameters). Before taking ANY other action, you MUST switch to the CacheExecutor speaker using the switch_speaker tool with exactly that trajectory_file.
 Only use the trajectory_file provided in the <CACHED_TRAJECTORY_AVAILABLE> block. NEVER invent or guess other trajectory paths.
 If instead you see a <NO_CACHED_TRAJECTORY> block (or no block at all), no trajectory is available - proceed with manual execution.

WORKFLOW:
1. If a <CACHED_TRAJECTORY_AVAILABLE> block is present, immediately switch to CacheExecutor using the switch_speaker tool with the provided trajectory_file
2. Otherwise, proceed with manual execution

EXECUTING TRAJECTORIES:
- Use switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': '<path>', 'parameter_values': {...}}) to start execution
- Trajectories contain complete sequences of mouse movements, clicks, and typing from successful executions
- You'll see all screenshots and results in message history
- Verify results after execution completes

DYNAMIC PARAMETERS:
- Trajectories may require parameters like {{current_date}} or {{user_name}}
- The required parameters are listed in the <CACHED_TRAJECTORY_AVAILABLE> block
- Provide values via parameter_values in the speaker_context
- Example: switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': 'test.json', 'parameter_values': {'current_date': '2025-12-11'}})
- Missing required parameters will cause execution failure with an error message. In that case try again with providing the correct parameters

NON-CACHEABLE STEPS:
- Some steps cannot be cached (e.g., print_debug, contextual decisions)
- Trajectory pauses at non-cacheable steps, returning NEEDS_AGENT status with current step index
- Execute the non-cacheable step manually
- The pause message tells you the exact start_from_step_index to resume with, or states that it was the final step (in which case do NOT resume - verify instead)

CONTINUING TRAJECTORIES:
- Resume after non-cacheable steps only when the pause message provides a start_from_step_index: switch_speaker(speaker_name='CacheExecutor', speaker_context={'trajectory_file': 'test.json', 'start_from_step_index': 5, 'parameter_values': {...}})

FAILURE HANDLING:
- On failure, you'll see the error and failed step index
- You MUST take one of these actions:
  (1) Execute ALL remaining steps manually to complete the task, OR
  (2) Retry from the failed step using start_from_step_index
- DO NOT report the task as complete until you have verified success
- If the cache is consistently failing, mark it as invalid using
  verify_cache_execution with success=False

PARTIAL COMPLETION:
- Cache execution completing some steps does NOT mean task completion
- You MUST verify ALL devices are in the expected state (see CACHE
  VERIFICATION PROTOCOL)
- Complete any remaining operations before reporting success

BEST PRACTICES:
- Always verify results after execution
- Never assume cache success means task success
- Check EVERY device involved in the task
- Mark executions as failed if ANY corrections were needed
- Trajectory filenames are unique test IDs that automatically execute all steps for that test
</TRAJECTORY_USE>
";
    /// <summary>
    /// System prompt for choosing which typed values become replay parameters. It biases toward
    /// leaving values literal, so an empty list is an expected answer. The reply must be a JSON
    /// object whose "parameters" array holds name, value and description, with value copied
    /// verbatim so it can be matched against the recorded text.
    /// </summary>
    public const string ParameterIdentifierSystemPrompt =
        "You are reviewing a short list of text values that a user or agent entered during a UI automation recording. The recording will be REPLAYED VERBATIM on future runs. Your job is to decide which of these values MUST be supplied fresh on each run because replaying the recorded literal would be wrong.\n\nBe conservative and precise. Parameterize a value ONLY if replaying the exact recorded literal on a later run would clearly produce a wrong, stale, or invalid result. When in doubt, DO NOT parameterize: a value left alone is replayed literally, which is the desired default. Returning an empty list is a normal and common answer.\n\nParameterize (these are genuinely run-specific / dynamic):\n- Values relative to \"now\": today's date, a current timestamp, \"tomorrow\", etc.\n- One-time or generated values: session IDs, tokens, OTPs, UUIDs, verification codes, or order/reference numbers created during this run\n- A per-run identity the caller clearly varies on purpose (e.g. the specific username/email being tested) - and only when it is clearly run-specific\n\nDo NOT parameterize (replay the literal):\n- Stable text that is part of the test itself: search terms, fixed field contents, button/label text, messages, URLs that never change\n- Values that would be identical every time this test runs\n- Numbers, quantities, or short tokens unless they are clearly generated/dynamic\n- Anything you are unsure about\n\nFor each value you DO parameterize, return:\n- name: a snake_case identifier (e.g. \"current_date\", \"otp_code\")\n- value: the value EXACTLY as it appears in the provided list, verbatim\n- description: what it represents AND why it must change on each run\n\nReturn your analysis as a JSON object with this exact structure:\n{\n  \"parameters\": [\n    {\n      \"name\": \"current_date\",\n      \"value\": \"2025-12-11\",\n      \"description\": \"Today's date; must be the run date, not the recorded date\"\n    }\n  ]\n}\n\nIf nothing qualifies, return {\"parameters\": []}.";
}
