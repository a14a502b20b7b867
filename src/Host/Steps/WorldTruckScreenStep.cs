using System.Collections.Generic;
using LateJoin.Core;
using Photon.Pun;
using UnityEngine;

namespace LateJoin.Host.Steps;

/// <summary>
/// Stamps the truck screen's clock when its typing is initialised, so the
/// step can tell whether a joiner already saw it happen.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "InitializeTextTypingRPC")]
internal static class WorldTruckScreenInitClockPatch
{
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyWrapSafe]
    private static void Postfix(TruckScreenText __instance) => WorldClock.Mark(__instance, "init");
}

[HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "NextLineRPC")]
internal static class WorldTruckScreenLineClockPatch
{
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyWrapSafe]
    private static void Postfix(TruckScreenText __instance) => WorldClock.Mark(__instance, "line");
}

[HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "GotoPageRPC")]
internal static class WorldTruckScreenPageClockPatch
{
    /// <summary>
    /// A page turn is stamped as "line" too, so a joiner who saw only a page change takes the
    /// re-initialise-and-go-to-page path.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyWrapSafe]
    private static void Postfix(TruckScreenText __instance) => WorldClock.Mark(__instance, "line");
}

/// <summary>
/// The truck's screen. If the joiner missed the typing's initialisation but
/// has seen a line advance, the typing is initialised again and moved to the
/// page the host is on. If it has seen neither, the typing is initialised and
/// the text currently shown, completed to the end of the line being typed, is
/// sent as one message. The chat box state, the self-destruct of players
/// outside the truck and any open truck screen doors follow.
/// </summary>
internal sealed class WorldTruckScreenStep : ICatchUpStep
{
    /// <summary>
    /// The text on the screen with the untyped rest of the current line
    /// appended, unless that rest holds a tag, and with the leading nickname
    /// stripped.
    /// </summary>
    private static string? Shown(TruckScreenText t)
    {
        try
        {
            var result = t.textMesh != null ? t.textMesh.text : null;
            if (string.IsNullOrEmpty(result)) return null;
            if (t.isTyping && t.pages != null && t.currentPageIndex >= 0
                && t.currentPageIndex < t.pages.Count)
            {
                var lines = t.pages[t.currentPageIndex].textLines;
                if (lines != null && t.currentLineIndex >= 0 && t.currentLineIndex < lines.Count)
                {
                    var text = lines[t.currentLineIndex].text;
                    // At index 0 none of this line is typed yet, and at the end nothing remains;
                    // in both cases no rest is appended.
                    if (text != null && t.currentCharIndex > 0 && t.currentCharIndex < text.Length)
                    {
                        var rest = text.Substring(t.currentCharIndex);
                        // A [param] still to be typed comes back too late and in the wrong place;
                        // the line in progress is typically only a few characters of one anyway.
                        if (rest.IndexOf('[') < 0) result += rest;
                    }
                }
            }
            var name = t.nicknameTaxman;
            // Only a leading, exact-case match is removed; the name elsewhere in the text stays.
            if (!string.IsNullOrEmpty(name) && result.StartsWith(name, System.StringComparison.Ordinal)) result = result.Substring(name.Length);
            return result;
        }
        catch (System.Exception ex)
        {
            Log.Debug("truck screen snapshot failed: " + ex.GetBaseException().Message);
            // Any failure while reading the screen yields null, so the joiner gets the
            // initialisation without the text.
            return null;
        }
    }

    public CatchUpStage Stage => CatchUpStage.Generated;
    public int Order => 600;
    public string Name => "World.TruckScreen";

    public IEnumerable<System.Action> Build(JoinEntry e)
    {
        if (!Net.IsHost) yield break;

        var tv = TruckScreenText.instance;
        if (tv != null && tv.started)
        {
            // A joiner who saw the initialisation live also received every line after it, so no
            // typing is resent.
            if (!WorldSync.SeenLive(e, tv, "init"))
            {
                if (WorldSync.SeenLive(e, tv, "line"))
                {
                    yield return () => Net.Rpc(tv, "InitializeTextTypingRPC", e.Player);
                    // Then move to the page the host is on.
                    int page = tv.currentPageIndex;
                    // No page move is sent for page 0 or for an index outside the pages.
                    if (page > 0 && tv.pages != null && page < tv.pages.Count)
                        yield return () => Net.Rpc(tv, "GotoPageRPC", e.Player, tv.currentPageIndex);
                }
                else
                {
                    yield return () =>
                    {
                        // The text follows only if the initialisation was sent, and it is read at
                        // send time, not when the action was queued.
                        if (tv == null || !Net.Rpc(tv, "InitializeTextTypingRPC", e.Player)) return;
                        var shown = Shown(tv);
                        if (!string.IsNullOrEmpty(shown))
                            Net.Rpc(tv, "MessageSendCustomRPC", e.Player, "", shown);
                    };
                }
            }
            // Idle is not sent; any other state is.
            if (tv.playerChatBoxState != TruckScreenText.PlayerChatBoxState.Idle)
                yield return () => Net.Rpc(tv, "PlayerChatBoxStateUpdateRPC", e.Player,
                    tv.playerChatBoxState);

            if (tv.selfDestructingPlayers)
                yield return () => Net.Rpc(tv, "SelfDestructPlayersOutsideTruckRPC", e.Player);
        }

        foreach (var o in WorldSync.All<TruckScreenOpen>())
        {
            // Screens whose door is closing are skipped.
            if (o == null || o.doorClose) continue;
            yield return () => Net.Rpc(o, "TruckScreenOpenStartRPC", e.Player);
        }
    }
}
