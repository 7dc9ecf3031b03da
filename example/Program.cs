// The host's part: starts the sound engine, lets BepInEx load the plug-in, lets the game load, then plays typed
// commands, one a line, from standard input or the file named as the first argument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Networking;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Every game step lasts this fixed 1/60 s, and Wait turns a number of seconds into a count of such
/// steps.
/// </summary>
static class Program
{
    const float Frame = 1f / 60f;
    /// <summary>
    /// Holds the bodies made by the monster command since the last run, in spawn order. A body's
    /// place in this list plus one is the number that monster, status and Victim print, so run
    /// clears the list.
    /// </summary>
    static readonly List<CharacterBody> monsters = new();
    /// <summary>
    /// Counts, for each network side, how many entries of AkSoundEngine.Posted and
    /// DamageNumberManager.Shown status has already printed, so the next status prints only newer
    /// ones. It is keyed by NetworkPeer.Current, so commands sent through client keep their own
    /// counts.
    /// </summary>
    static readonly Dictionary<NetworkPeer, (int sounds, int numbers)> seen = new();

    static int Main(string[] args)
    {
        // Makes the invariant culture the default, so numbers formatted without a named culture,
        // such as vectors in the printed lines, read the same on any locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        // The sound engine refuses banks and drops posted events until Init has run, so Init comes
        // first. Plug-ins load between Boot and FinishLoading, and the host starts before any
        // command is read.
        AkSoundEngine.Init();
        RoR2Application.Boot();
        Chainloader.LoadPlugins(AppContext.BaseDirectory);
        RoR2Application.FinishLoading();
        NetworkManagerSystem.StartHost();
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            // Skips blank lines and lines whose first non-space character is #, without echoing
            // them.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            // Splits on spaces and drops empty words, so "aim  0 0 1" still gives four words. A
            // FormatException from a number parse gets its own message. Any other exception, such
            // as an IndexOutOfRangeException for a missing word or the "no run" error from Me,
            // prints its message, and the next line is still read.
            try { Execute(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (FormatException) { Console.WriteLine("error: bad number in: " + line.Trim()); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        return 0;
    }

    /// <summary>
    /// Parses with the invariant culture, so "2.5" gives 2.5, while a word such as "boss" throws
    /// FormatException.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three words starting at index at: for "monster 0 0 20", V(w, 1) gives (0, 0, 20).
    /// </summary>
    static Vector3 V(string[] w, int at) => new(F(w[at]), F(w[at + 1]), F(w[at + 2]));
    /// <summary>
    /// Prints at most two decimals and drops trailing zeros: 110 prints as 110, 104.5 as 104.5 and
    /// 1/3 as 0.33.
    /// </summary>
    static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    static SurvivorDef Kaisa => SurvivorCatalog.FindSurvivorDef("Kaisa");
    static NetworkUser User => LocalUserManager.readOnlyLocalUsersList[0].currentNetworkUser;
    static CharacterBody Me => User.GetCurrentBody() ?? throw new InvalidOperationException("no run: type run first");
    static Run Running => Run.instance ? Run.instance : throw new InvalidOperationException("no run: type run first");
    /// <summary>
    /// Rounds the time to whole frames, with at least one: 0.7 s gives 42 steps, and both 0.001 s
    /// and 0 give one step.
    /// </summary>
    static void Wait(float seconds) { for (var i = 0; i < Math.Max(1, Mathf.RoundToInt(seconds / Frame)); i++) Engine.Step(Frame); }

    /// <summary>
    /// Runs one command given as words, with w[0] naming it. A bare "client" passes an empty array
    /// here, which fails on w[0].
    /// </summary>
    static void Execute(string[] w)
    {
        switch (w[0])
        {
            // A negative variant fails in uint.Parse with an overflow rather than a format error,
            // so it is reported through the general error line.
            case "loadout": Loadout(w[1], uint.Parse(w[2])); break;
            case "run":
                Run.Begin(); monsters.Clear(); Wait(Frame);
                // Every side seen so far, plus the current one, restarts at the present sound
                // count and at zero damage numbers, so status skips sounds from before the run.
                // ToList copies the keys first, because writing into seen while enumerating its
                // Keys would throw.
                foreach (var peer in seen.Keys.Append(NetworkPeer.Current).ToList()) seen[peer] = (AkSoundEngine.Posted.Count, 0);
                Console.WriteLine("Kai'Sa spawned at " + Me.transform.position);
                break;
            case "monster":
                var boss = w.Contains("boss"); var elite = w.Contains("elite");
                // Health is the fifth word when that word is not a flag, else 100. So "monster 0 0
                // 20 boss" gets 100, and so does "monster 0 0 20 elite 500", because its fifth
                // word is a flag.
                var monster = Running.SpawnMonster(V(w, 1), w.Length > 4 && w[4] != "boss" && w[4] != "elite" ? F(w[4]) : 100f, elite, boss);
                monsters.Add(monster);
                Console.WriteLine($"monster {monsters.Count} at {monster.transform.position} health {N(monster.healthComponent.health)}{(elite ? " elite" : "")}{(boss ? " boss" : "")}");
                break;
            case "wall": Console.WriteLine("wall at " + Running.AddWall(V(w, 1), V(w, 4)).transform.position); break;
            // Steps one frame before reading the aim back, so the echo shows the direction after
            // the game has run with it.
            case "aim": Me.inputBank.aimDirection = V(w, 1); Wait(Frame); Console.WriteLine("aim " + Me.inputBank.aimDirection); break;
            // Steps no frame here; the move takes effect on the next command that waits.
            case "move": Me.inputBank.moveVector = V(w, 1).normalized; Console.WriteLine("move " + Me.inputBank.moveVector); break;
            case "skill":
                // Only these four names can be pressed. Their index is the slot that Press and
                // GetSkill use, so "skill passive" is refused.
                var slot = Array.IndexOf(new[] { "primary", "secondary", "utility", "special" }, w[1]);
                if (slot < 0) throw new ArgumentException("no skill slot " + w[1]);
                var bank = Me.inputBank;
                // Holds the button down for exactly one frame and then releases it, so each skill
                // command is a single tap.
                Press(bank, slot, true); Wait(Frame); Press(bank, slot, false);
                Console.WriteLine($"pressed {w[1]}: {Me.skillLocator.GetSkill(slot).skillDef.skillNameToken} stock {Me.skillLocator.GetSkill(slot).stock}");
                break;
            case "key":
                // Matches key names ignoring case, so "b" gives KeyCode.B, and presses every named
                // key before the one shared frame. An unknown name throws from Enum.Parse, and
                // then no frame is stepped.
                foreach (var key in w.Skip(1)) Input.Press(Enum.Parse<KeyCode>(key, true));
                Wait(Frame); Console.WriteLine("pressed " + string.Join(" + ", w.Skip(1)));
                break;
            case "wait": Wait(F(w[1])); Console.WriteLine($"time {N(Time.time)}"); break;
            case "status": Status(); break;
            // With no filter the empty string is used, which every name contains, so all active
            // objects are listed.
            case "scene": Scene(w.Length > 1 ? w[1] : ""); break;
            // "panel 2" clicks skin button 2, "panel wheel -1" scrolls the row by -1 without a
            // click, and "panel" alone only reports the row. A value of -1 means no click and null
            // means no scroll.
            case "panel": Panel(w.Length > 1 && w[1] != "wheel" ? int.Parse(w[1]) : -1, w.Length > 2 && w[1] == "wheel" ? F(w[2]) : null); break;
            case "text": Console.WriteLine(Language.GetString(w[1], w.Length > 2 ? w[2] : "en")); break;
            case "join":
                NetworkManagerSystem.Join(); Wait(Frame);
                // Builds the message inside NetworkPeer.As for the remote side, as client does.
                // Run.instance is checked first, so joining before a run prints no position
                // instead of throwing from Me.
                NetworkPeer.As(NetworkPeer.Remote, () => Console.WriteLine("player 2 joined" + (Run.instance ? ", its Kai'Sa at " + Me.transform.position : "")));
                break;
            case "client":
                if (NetworkPeer.Remote == null) throw new InvalidOperationException("no remote player: type join first");
                NetworkPeer.As(NetworkPeer.Remote, () => Execute(w.Skip(1).ToArray()));
                break;
            default: Console.WriteLine("error: unknown command " + w[0]); break;
        }
    }

    /// <summary>
    /// Maps slots 0 to 3 onto skill1 to skill4. Any other value lands on skill4, but Execute only
    /// passes 0 to 3.
    /// </summary>
    static void Press(InputBankTest bank, int slot, bool down)
    {
        if (slot == 0) bank.skill1.PushState(down); else if (slot == 1) bank.skill2.PushState(down);
        else if (slot == 2) bank.skill3.PushState(down); else bank.skill4.PushState(down);
    }

    /// <summary>
    /// "skin" sets the skin index without a range check and prints the first Animation under the
    /// mannequin display. Any other slot is found by matching each GenericSkill of the body
    /// prefab's SkillLocator against its four named skills.
    /// </summary>
    static void Loadout(string slot, uint variant)
    {
        var loadout = User.loadout;
        if (slot == "skin")
        {
            loadout.skinIndex = variant;
            var display = SurvivorMannequinSlotController.Show(Kaisa, loadout);
            var shown = display.GetComponentsInChildren<Animation>().FirstOrDefault();
            Console.WriteLine($"skin {variant}: display shows {(shown ? shown.name + " playing " + shown.sampledClip : "nothing")}");
            return;
        }
        var skills = Kaisa.bodyPrefab.GetComponent<SkillLocator>();
        for (var i = 0; i < skills.skillSlotCount; i++)
        {
            var generic = skills.GetSkill(i);
            // Calls any slot that is not one of the four named skills passive; if there were two
            // such slots, only the first could be reached.
            var name = generic == skills.primary ? "primary" : generic == skills.secondary ? "secondary" : generic == skills.utility ? "utility" : generic == skills.special ? "special" : "passive";
            if (name != slot) continue;
            // Variants are numbered from 0: with two variants, "loadout secondary 2" fails with
            // "secondary has 2 variants".
            if (variant >= generic.skillFamily.variants.Length) throw new ArgumentException($"{slot} has {generic.skillFamily.variants.Length} variants");
            loadout.SetSkillVariant(i, variant);
            Console.WriteLine($"{slot} {variant}: {generic.skillFamily.variants[variant].skillDef.skillNameToken}");
            return;
        }
        throw new ArgumentException("no loadout slot " + slot);
    }

    /// <summary>
    /// Lists each buff index with a positive count as "name xN", separated by commas; a body
    /// without buffs gives an empty string.
    /// </summary>
    static string Buffs(CharacterBody body) => string.Join(", ", Enumerable.Range(0, BuffCatalog.buffCount)
        .Where(i => body.GetBuffCount((BuffIndex)i) > 0).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i).name + " x" + body.GetBuffCount((BuffIndex)i)));

    static void Status()
    {
        var me = Me;
        var h = me.healthComponent;
        Console.WriteLine($"Kai'Sa at {me.transform.position} health {N(h.health)}/{N(h.fullHealth)} barrier {N(h.barrier)}{(h.alive ? "" : " dead")}");
        Console.WriteLine($"  damage {N(me.damage)} attack speed {N(me.attackSpeed)} move speed {N(me.moveSpeed)}");
        Console.WriteLine("  buffs: " + Buffs(me));
        var skills = me.skillLocator;
        Console.WriteLine("  skills: " + string.Join(", ", Enumerable.Range(0, skills.skillSlotCount).Select(skills.GetSkill)
            .Select(s => $"{s.skillDef.skillNameToken} {s.stock}/{s.maxStock}")));
        for (var i = 0; i < monsters.Count; i++)
        {
            var m = monsters[i];
            Console.WriteLine($"monster {i + 1} health {N(m.healthComponent.health)}/{N(m.healthComponent.fullHealth)} {(m.healthComponent.alive ? "alive" : "dead")} buffs: {Buffs(m)}");
        }
        // A side that was never seen leaves last at (0, 0), so its first status prints the whole
        // history.
        seen.TryGetValue(NetworkPeer.Current, out var last);
        foreach (var d in DamageNumberManager.Shown.Skip(last.numbers))
            Console.WriteLine($"  damage {N(d.amount)}{(d.crit ? " crit" : "")} to {Victim(d.victim)} colour {d.color}");
        // Skips by the saved count before filtering to the current side, because that count covers
        // every side's entries. A sound whose id went to StopPlayingID is marked stopped.
        foreach (var s in AkSoundEngine.Posted.Skip(last.sounds).Where(s => s.peer == NetworkPeer.Current)) Console.WriteLine($"  sound {s.eventName} on {s.emitter}{(AkSoundEngine.Stopped.Contains(s.id) ? " (stopped)" : "")}");
        seen[NetworkPeer.Current] = (AkSoundEngine.Posted.Count, DamageNumberManager.Shown.Count);
        // Unlike sounds and damage numbers, every GUI draw is printed on each status. An empty
        // texture name prints as "texture".
        foreach (var g in GUI.Drawn) Console.WriteLine($"  gui {(g.texture == "" ? "texture" : g.texture)} at {N(g.rect.x)},{N(g.rect.y)} size {N(g.rect.width)}x{N(g.rect.height)} colour {g.color}");
    }

    static string Victim(GameObject victim)
    {
        var index = monsters.FindIndex(m => m && m.gameObject == victim);
        // Spawned monsters print by number, monsters whose objects are destroyed fail the m check
        // above, and a null or destroyed victim prints "?".
        return index >= 0 ? "monster " + (index + 1) : victim ? victim.name : "?";
    }

    static void Scene(string filter)
    {
        foreach (var go in GameObject.All.Where(g => g.activeInHierarchy && g.name.Contains(filter)))
        {
            var parts = new List<string> { go.name, go.transform.position.ToString() };
            foreach (var r in go.GetComponents<Renderer>())
                parts.Add($"{r.GetType().Name} {(r.enabled ? "enabled" : "disabled")} colour {(r is LineRenderer l ? l.startColor : r.shownColor)}");
            foreach (var a in go.GetComponents<Animation>()) parts.Add("clip " + (a.sampledClip ?? "none"));
            Console.WriteLine("  " + string.Join(" ", parts));
        }
    }

    static void Panel(int click, float? wheel)
    {
        // Opens the panel over the user's own loadout, so a click changes the skin index that the
        // report below reads back.
        var panel = LoadoutPanelController.Open(BodyCatalog.FindBodyIndex("KaisaBody"), User.loadout);
        try
        {
            Wait(3 * Frame);
            var scroll = panel.GetComponentInChildren<ScrollRect>();
            // Returns early when there is no ScrollRect; the finally block still destroys the
            // panel.
            if (!scroll) { Console.WriteLine("the skin row does not scroll"); return; }
            // Enumerating the content transform yields its direct children only. Children without
            // an MPButton are dropped, so click indexes are places in this list, and an index past
            // its end throws ArgumentOutOfRangeException.
            var buttons = scroll.content.Cast<Transform>().Select(t => t.GetComponent<MPButton>()).Where(b => b).ToList();
            if (click >= 0)
            {
                buttons[click].OnPointerClick(new UnityEngine.EventSystems.PointerEventData());
                Wait(5 * Frame);
                Console.WriteLine($"clicked skin button {click}: loadout skin {User.loadout.skinIndex}");
            }
            if (wheel is float delta)
            {
                scroll.OnScroll(new UnityEngine.EventSystems.PointerEventData { scrollDelta = new Vector2(0f, delta) });
                Wait(5 * Frame);
                Console.WriteLine($"wheel {N(delta)} over the skin row");
            }
            var inside = buttons.Select((b, i) => (b, i)).Where(p =>
            {
                var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, p.b.transform);
                // A button counts as inside when its horizontal span lies within the viewport,
                // with half a unit of slack on each side.
                return bounds.min.x >= scroll.viewport.rect.xMin - .5f && bounds.max.x <= scroll.viewport.rect.xMax + .5f;
            }).Select(p => p.i).ToList();
            Console.WriteLine($"skin row: {buttons.Count} buttons, viewport {N(scroll.viewport.rect.width)} wide, scroll position {N(scroll.horizontalNormalizedPosition)}, buttons inside the viewport: {string.Join(" ", inside)}");
        }
        finally { UnityEngine.Object.DestroyImmediate(panel.transform.root.gameObject); }
    }
}
