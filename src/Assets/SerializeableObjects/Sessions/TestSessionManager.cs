/*
 * Builds a reproducible local test state for the Unity client and mirrors it to the backend. On
 * every start the component picks the backend base URL from its inspector fields and stores that
 * choice in PlayerPrefs, so a static hook can apply it before the first scene on the next launch.
 * When active, it replaces ToolSessionData.Instance with one of ten fixed FullToolInstanceDto
 * snapshots, logs in with the test credentials and, on request, wipes the database (never against
 * the production URL). It then upserts the diary and the tool instance, and for cases 5 to 8 seeds
 * a RENRIREN with HoloMap and analyses through ApiService and mirrors it into the local session.
 * It also exposes the tutorial text-speed settings as static properties, with defaults when no
 * instance exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Test-Session-Manager für lokales Testen.
/// Erstellt einen reproduzierbaren Test-Zustand und prüft das Backend-Sync.
///
/// Testfälle:
///   Case1_FreshStart                  – Frisch in FirstRoom starten (VR-Grundlegendes, nichts abgeschlossen)
///   Case2_AfterPrinciple1             – PJBL1 fertig, PJBL2 Start (Canvas 1 aktiv, Guide am Canvas)
///   Case3_AtPrinciple3_DiaryTaken     – PJBL3 im Canvas, Diaryportal aktiv, Tagebuch eingenommen
///   Case4_AtPrinciple4_DiaryTaken     – PJBL4 im Canvas, Tagebuch eingenommen
///   Case9_AtPrinciple4_NoDiary       – Wie Case4, aber KEIN Tagebuch gesetzt (Tagebuch-Prompt-Test)
///   Case10_AtPrinciple3_NoDiary      – Wie Case3, aber KEIN Tagebuch gesetzt (Tagebuch-Prompt-Test)
///   Case5_AfterImpactAnalysis         – RENRIREN-Tutorials 1-7 fertig. Legt ein RENRIREN mit HoloMap (You, Test1, Test2), eine Wertaustauschanalyse und eine 7/8-Wirkungsanalyse-Zeile an.
///   Case6_ImpactToInnovationTransition – Wie Case5 mit nur einem Kollaborateur. Legt ein RENRIREN mit je einem Flow zu/von "You" und einer 7/8-beantworteten Wirkungsanalyse-Zeile an.
///   Case7_InnovationToNewFlowCreationTransition – RENRIREN-Tutorials 1-8 fertig. Legt ein RENRIREN mit zwei Flows (Test1, Test2) und einer Innovationsanalyse an, deren erster Flow (Test1) 7/8 beantwortet ist.
///   Case8_NewFlowCreationToTutorial10Transition – RENRIREN-Tutorials 1-9 fertig. Legt ein RENRIREN mit zwei Flows (Test1, Test2), zwei Innovationsanalyse-Zeilen und zwei Zeilen der "Findung neuer Wertflüsse/Rollen" an.
/// </summary>
public class TestSessionManager : MonoBehaviour
{
    /// <summary>
    /// Fallback target for every unknown or empty choice in ResolveBackendUrl, and the only URL
    /// IsProductionUrl matches, so changing it also moves the guard that blocks the database wipe.
    /// </summary>
    public const string ProductionUrl      = "https://backend.example";

    /// <summary>
    /// Fixed target for BackendTarget.LocalDevelopment; a different port or host needs the Custom
    /// mode instead.
    /// </summary>
    public const string LocalDevelopmentUrl = "http://localhost:5112";

    // PlayerPrefs-Schlüssel, aus denen das Backend-Ziel schon VOR der ersten Szene gelesen wird.
    private const string BackendTargetPrefsKey   = "ACE.BackendTarget";
    /// <summary>
    /// Both keys are written in Awake and read in ApplyStoredBackendTarget; renaming either one
    /// makes the next start miss the stored value and fall back to Production.
    /// </summary>
    private const string CustomBackendUrlPrefsKey = "ACE.CustomBackendUrl";

    /// <summary>
    /// Stored in PlayerPrefs as its integer value, so the order of the members matters: reordering
    /// them changes what a previously stored int resolves to. An int with no matching member ends
    /// in the default arm of ResolveBackendUrl and yields the production URL.
    /// </summary>
    public enum BackendTarget
    {
        Production,
        LocalDevelopment,
        Custom
    }

    /// <summary>
    /// Read in Awake on every start, before the isActive check, then written to PlayerPrefs so
    /// ApplyStoredBackendTarget uses it on the next launch before any scene loads.
    /// </summary>
    [Header("Backend-Server")]
    [Tooltip("Gegen welches Backend der Client spricht – wirkt unabhängig von 'isActive'. " +
             "Die Auswahl wird in den PlayerPrefs gespiegelt und schon VOR der ersten Szene angewendet, " +
             "damit auch der Login im LoginScreen beim richtigen Server landet. " +
             "ACHTUNG: Die PlayerPrefs gelten pro Rechner und Anwendung – ein lokal getesteter Build auf " +
             "demselben Rechner erbt die hier gewählte Einstellung. Vor dem Ausliefern also auf 'Production' zurückstellen.")]
    [SerializeField] private BackendTarget backendTarget = BackendTarget.Production;

    /// <summary>
    /// Only read when backendTarget is Custom. ResolveBackendUrl trims surrounding whitespace but
    /// leaves a trailing slash in place, and a blank value resolves to ProductionUrl, which also
    /// makes IsProductionBackend true.
    /// </summary>
    [Tooltip("Nur bei Modus 'Custom': vollständige Basis-URL ohne abschließenden Schrägstrich, z.B. http://192.168.0.10:5112")]
    [SerializeField] private string customBackendUrl = "http://192.168.0.10:5112";

    // Liefert die Basis-URL zum gewählten Ziel; ein leeres Custom-Feld fällt auf die Produktiv-URL zurück.
    public static string ResolveBackendUrl(BackendTarget target, string customUrl)
    {
        return target switch
        {
            BackendTarget.LocalDevelopment => LocalDevelopmentUrl,
            BackendTarget.Custom           => string.IsNullOrWhiteSpace(customUrl) ? ProductionUrl : customUrl.Trim(),
            _                              => ProductionUrl
        };
    }

    /// <summary>
    /// Compares after trimming whitespace and every trailing slash on both sides, ignoring case;
    /// null, empty or whitespace input returns false. Example: ProductionUrl in upper case with "/"
    /// appended still matches. Paths, ports or a different scheme make it fail to match.
    /// </summary>
    public static bool IsProductionUrl(string url)
    {
        return !string.IsNullOrWhiteSpace(url)
            && url.Trim().TrimEnd('/').Equals(ProductionUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Built from the inspector fields, the same values Awake writes into BaseApiClient, so a
    /// Custom URL that spells out the production address also counts as production and blocks the
    /// wipe.
    /// </summary>
    private bool IsProductionBackend => IsProductionUrl(ResolveBackendUrl(backendTarget, customBackendUrl));

    /// <summary>
    /// The header groups the switch below; with isActive false, Awake stops right after setting the
    /// backend URL, so no session is built and nothing is sent, while backend choice and text speed
    /// still take effect.
    /// </summary>
    [Header("Test Settings")]

    [SerializeField] private bool isActive = true;

    /// <summary>
    /// With either field blank, AuthenticateAsync returns without a token and every later backend
    /// step logs a warning and skips; the local session is still built.
    /// </summary>
    [Header("Test-Login Credentials")]
    [Tooltip("Automatischer Login mit diesen Credentials – Token wird frisch geholt, kein manuelles Eintragen nötig.")]
    [SerializeField] private string testUsername = "";
    [SerializeField] private string testPassword = "";

    /// <summary>
    /// Chooses both the builder for ToolSessionData.Instance and, for cases 5 to 8, the seeding
    /// method; Unity stores it as the enum's integer.
    /// </summary>
    [SerializeField] private TestCase testCase = TestCase.Case1_FreshStart;

    /// <summary>
    /// Read through SelectedGuideType while each builder runs, which works because Awake assigns
    /// Instance before InitializeTestSessionAsync calls a builder.
    /// </summary>
    [Header("Test-Guide")]
    [Tooltip("Mit welchem Tier-Guide der gewählte Testfall startet. Ersetzt den in allen Testfällen fest " +
             "hinterlegten Tiger, sodass sich jeder Guide testen lässt, ohne über die GuideSelect-Szene zu gehen. " +
             "'None' aktiviert bewusst gar kein Modell – dann läuft der Testfall ganz ohne Tier-Guide.")]
    [SerializeField] private GuideEnum testGuide;

    /// <summary>
    /// Besides wiping, a checked box also bypasses the early return for an existing session in
    /// InitializeTestSessionAsync, so a real login session is replaced by the test snapshot.
    /// </summary>
    [Header("Datenbank zurücksetzen")]
    [Tooltip("ACHTUNG: Löscht beim Start ALLE Daten aus der Datenbank außer den Nutzerkonten " +
             "(ToolInstances, VNAs, HoloMaps, Rollen, Flows, alle drei Analysen, Tagebücher, Bilder) - " +
             "unwiderruflich und betrifft alle Nutzer. Nur zum lokalen Testen, damit die Datenbank beim " +
             "Durchspielen der Testfälle nicht zumüllt. Wirkt NUR gegen LocalDevelopment/Custom - steht " +
             "der Backend-Server auf Produktion, wird die Leerung hart blockiert (der Haken kann ruhig gesetzt bleiben).")]
    [SerializeField] private bool wipeDatabaseBeforeTest = false;

    /// <summary>
    /// Exposed through the static TextSpeedMode property, which is why it applies whenever the
    /// component exists, independent of isActive.
    /// </summary>
    [Header("Tutorial-Textgeschwindigkeit")]
    [Tooltip("Wirkt unabhängig von 'isActive' auf TutorialManager und RENRIRENTutorialGuideManager, " +
             "sobald diese Komponente in der Szene liegt. 'MatchAudio' = bisheriges Verhalten " +
             "(an Audiolänge angepasst), 'FixedPerCharacter' = feste Sekunden pro Zeichen, " +
             "'FixedPerStep' = fixe Gesamtdauer für den kompletten Schritt-Text unabhängig von dessen Länge.")]
    [SerializeField] private TutorialTextSpeedMode textSpeedMode = TutorialTextSpeedMode.MatchAudio;

    /// <summary>
    /// Exposed through FixedCharacterSpeed; its static fallback equals this default.
    /// </summary>
    [Tooltip("Nur bei Modus 'FixedPerCharacter': Sekunden pro Zeichen.")]
    [SerializeField] private float fixedCharacterSpeed = 0.035f;

    /// <summary>
    /// Exposed through FixedStepDuration; its static fallback equals this default.
    /// </summary>
    [Tooltip("Nur bei Modus 'FixedPerStep': Sekunden, in denen der komplette Text eines Schritts getippt wird.")]
    [SerializeField] private float fixedStepDuration = 3f;

    /// <summary>
    /// Unity serializes the chosen member as its integer, so Case9 and Case10 sit at the end:
    /// inserting a member in the middle would shift the stored value of every scene that selected a
    /// later case.
    /// </summary>
    public enum TestCase
    {
        Case1_FreshStart,
        Case2_AfterPrinciple1,
        Case3_AtPrinciple3_DiaryTaken,
        Case4_AtPrinciple4_DiaryTaken,
        Case5_AfterImpactAnalysis,
        Case6_ImpactToInnovationTransition,
        Case7_InnovationToNewFlowCreationTransition,
        Case8_NewFlowCreationToTutorial10Transition,
        /// <summary>
        /// Ordinal 8, listed after Case8 although the summary groups it with Case4.
        /// </summary>
        Case9_AtPrinciple4_NoDiary,
        /// <summary>
        /// Ordinal 9; its builder mirrors BuildCase3 without the diary.
        /// </summary>
        Case10_AtPrinciple3_NoDiary
    }

    /// <summary>
    /// Read by tutorial code through the static TextSpeedMode property; the numeric fields only
    /// matter in the two fixed modes.
    /// </summary>
    public enum TutorialTextSpeedMode
    {
        MatchAudio,
        FixedPerCharacter,
        FixedPerStep
    }

    /// <summary>
    /// Set by the first Awake that runs; later copies remove themselves, so the static properties
    /// below always read the first component.
    /// </summary>
    public static TestSessionManager Instance { get; private set; }

    /// <summary>
    /// Without a component in the scene, tutorials keep MatchAudio.
    /// </summary>
    public static TutorialTextSpeedMode TextSpeedMode =>
        Instance != null ? Instance.textSpeedMode : TutorialTextSpeedMode.MatchAudio;

    /// <summary>
    /// Fallback seconds per character when no instance exists; kept equal to the field default so
    /// behaviour does not jump when the component is added.
    /// </summary>
    public static float FixedCharacterSpeed =>
        Instance != null ? Instance.fixedCharacterSpeed : 0.035f;

    /// <summary>
    /// Fallback total duration in seconds when no instance exists, equal to the field default.
    /// </summary>
    public static float FixedStepDuration =>
        Instance != null ? Instance.fixedStepDuration : 3f;

    // Wendet das in den PlayerPrefs gespeicherte Backend-Ziel schon vor dem Laden der ersten Szene an,
    // damit auch der erste HTTP-Call (z.B. Login im LoginScreen) beim richtigen Server landet.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyStoredBackendTarget()
    {
        // Casts without validation; on a first run with no key the default Production applies, and
        // an out-of-range int falls to ProductionUrl in ResolveBackendUrl.
        var target    = (BackendTarget)PlayerPrefs.GetInt(BackendTargetPrefsKey, (int)BackendTarget.Production);
        // A missing key gives an empty string, so a stored Custom choice without URL resolves to
        // ProductionUrl.
        var customUrl = PlayerPrefs.GetString(CustomBackendUrlPrefsKey, string.Empty);

        // Runs before any Awake; if the scene contains this component, Awake overwrites BaseUrl
        // again with the inspector choice, otherwise the value from the last run stays in effect
        // for the whole session.
        BaseApiClient.Instance.BaseUrl = ResolveBackendUrl(target, customUrl);
        Debug.Log($"<color=cyan>[TestSessionManager]</color> Backend: {target} -> {BaseApiClient.Instance.BaseUrl}");
    }

    /// <summary>
    /// Entry point on load: singleton check, backend choice, PlayerPrefs mirror, then the optional
    /// test setup awaited inside this async void method.
    /// </summary>
    private async void Awake()
    {
        // A second copy destroys only this component, not its GameObject, and returns before
        // touching BaseUrl or PlayerPrefs, so the first component's backend choice wins.
        if (Instance == null) Instance = this;
        else { Destroy(this); return; }

        // Unabhängig von 'isActive': der Client spricht immer mit dem gewählten Server.
        BaseApiClient.Instance.BaseUrl = ResolveBackendUrl(backendTarget, customBackendUrl);
        // Persisting here is what lets ApplyStoredBackendTarget pick the same target on the next
        // start, before the login scene makes its first HTTP call.
        PlayerPrefs.SetInt(BackendTargetPrefsKey, (int)backendTarget);
        PlayerPrefs.SetString(CustomBackendUrlPrefsKey, customBackendUrl);

        // The backend settings above are already applied when this returns.
        if (!isActive) return;
        await InitializeTestSessionAsync(); // ein Fehler beim Aufsetzen landet so im Log, statt im Task zu verschwinden
    }

    /// <summary>
    /// Replaces the session, logs in, optionally wipes, upserts diary and tool instance, then seeds
    /// case-specific data; later steps depend on state set by earlier ones, so the order must be
    /// kept.
    /// </summary>
    private async Task InitializeTestSessionAsync()
    {
        // A session from the normal login flow is kept unless a wipe was requested; with the wipe
        // box set the test snapshot overwrites it.
        if (ToolSessionData.HasActiveSession && !wipeDatabaseBeforeTest)
        {
            Debug.Log("[TestSessionManager] Session bereits vorhanden (normaler Login-Flow) – Test-Daten werden nicht gesetzt.");
            return;
        }

        // Session lokal bauen
        ToolSessionData.Instance = testCase switch
        {
            TestCase.Case1_FreshStart                     => BuildCase1(),
            TestCase.Case2_AfterPrinciple1                => BuildCase2(),
            TestCase.Case3_AtPrinciple3_DiaryTaken        => BuildCase3(),
            TestCase.Case4_AtPrinciple4_DiaryTaken        => BuildCase4(),
            TestCase.Case5_AfterImpactAnalysis            => BuildCase5(),
            TestCase.Case6_ImpactToInnovationTransition   => BuildCase6(),
            TestCase.Case7_InnovationToNewFlowCreationTransition => BuildCase7(),
            TestCase.Case8_NewFlowCreationToTutorial10Transition => BuildCase8(),
            TestCase.Case9_AtPrinciple4_NoDiary           => BuildCase9(),
            TestCase.Case10_AtPrinciple3_NoDiary          => BuildCase10(),
            _                                             => BuildCase1()
        };

        // The session is still built; the guide's Type is simply None, so no animal model is
        // activated.
        if (testGuide == GuideEnum.None)
        {
            Debug.LogWarning($"<color=orange>[TestSessionManager]</color> Test-Guide steht auf 'None' – der Testfall startet ohne Tier-Guide.");
        }

        // Must run first: every later backend step checks BaseApiClient's JwtToken and silently
        // skips (with a warning) if login failed or no credentials were given.
        await AuthenticateAsync();
        // The wipe comes before the upserts because it would otherwise delete the diary, tool
        // instance and seeded data this run just created.
        if (wipeDatabaseBeforeTest) await WipeDatabaseAsync();

        // The diary goes first because on success its backend copy replaces
        // ToolSessionData.Instance.Diary, so the tool instance sent next carries that returned
        // diary.
        await UpsertTestDiaryAsync();
        // Sends the whole session snapshot; the seeders below take its Id when creating the
        // RENRIREN, so this happens before them.
        await UpsertTestToolInstanceAsync();

        // Only cases 5 to 8 seed backend data; the VNAs list they assign lives in the local
        // session, and this method does not send the tool instance again afterwards.
        if (testCase == TestCase.Case5_AfterImpactAnalysis)
            await SeedImpactAnalysisTestDataAsync();
        else if (testCase == TestCase.Case6_ImpactToInnovationTransition)
            await SeedImpactToInnovationTransitionTestDataAsync();
        else if (testCase == TestCase.Case7_InnovationToNewFlowCreationTransition)
            await SeedInnovationToNewFlowCreationTransitionTestDataAsync();
        else if (testCase == TestCase.Case8_NewFlowCreationToTutorial10Transition)
            await SeedNewFlowCreationToTutorial10TransitionTestDataAsync();

        // Reads Id from the session built above, which the builders always set.
        Debug.Log($"[TestSessionManager] Test-Session '{testCase}' initialisiert. ID: {ToolSessionData.Instance.Id}");
    }

    // ─── Backend-Sync ────────────────────────────────────────────────────────

    private async Task UpsertTestDiaryAsync()
    {
        // Cases 1, 2, 9 and 10 set no diary, so for them nothing is sent.
        var diary = ToolSessionData.Instance?.Diary;
        if (diary == null) return;
        // Same token guard as every backend step; without a token the locally built diary stays as
        // it is.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Test-Tagebuch wird nicht im Backend angelegt.");
            return;
        }
        // On success the backend's copy replaces the local diary, so later code sees the Id the
        // backend returned.
        var created = await ApiService.Instance.UpsertDiaryAsync(diary);
        if (created != null)
        {
            ToolSessionData.Instance.Diary = created;
            Debug.Log($"[TestSessionManager] Test-Tagebuch im Backend angelegt/aktualisiert. ID: {created.Id}");
        }
        else
            Debug.LogError("[TestSessionManager] Test-Tagebuch konnte nicht gespeichert werden.");
    }

    /// <summary>
    /// Pushes ToolSessionData.Instance as built by the selected case, including the diary possibly
    /// replaced just before.
    /// </summary>
    private async Task UpsertTestToolInstanceAsync()
    {
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Test-ToolInstance wird nicht im Backend angelegt.");
            return;
        }
        // Only a success flag comes back; the local session is not replaced by a backend copy
        // here.
        var ok = await ApiService.Instance.UpdateToolInstanceAsync(ToolSessionData.Instance);
        // Both outcomes go through Debug.Log, so a failed save shows as a plain log line, not an
        // error.
        Debug.Log(ok
            ? "<color=green>[TestSessionManager]</color> Test-ToolInstance im Backend angelegt/aktualisiert."
            : "[TestSessionManager] Test-ToolInstance konnte nicht gespeichert werden.");
    }

    // Testfall 5: legt ein RENRIREN mit HoloMap (You, Test1, Test2 und sieben Flows), eine Wertaustauschanalyse
    // und eine Wirkungsanalyse-Zeile für den Flow Test1 → You an und spiegelt alles in die lokale Session.
    private async Task SeedImpactAnalysisTestDataAsync()
    {
        // Without a token this returns before anything is created, leaving VNAs as the builder's
        // empty list.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Wirkungsanalyse-Testdaten (Fall 5) werden nicht angelegt.");
            return;
        }

        // The new RENRIREN is tied to the session's Id and supplies HoloMapId and
        // ExchangeAnalysisId, which the DTOs below reuse so the upserts target the records that
        // belong to it.
        var renriren = await ApiService.Instance.CreateRenrirenAsync(ToolSessionData.Instance.Id);
        if (renriren == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 5: RENRIREN konnte nicht angelegt werden.");
            return;
        }

        // HoloMap
        var youId    = new System.Guid("b5e484b7-94ff-4749-9d24-f5a8b2f88220");
        // Fixed Ids let the flows reference the roles by FromRoleId/ToRoleId; the CollabId values
        // given to Test1 and Test2 below are the Ids of the Test1/Test2 collaborators BuildCase5
        // adds.
        var test1Id  = new System.Guid("216b3ff6-0049-4c1e-ba31-9b12928993a2");
        var test2Id  = new System.Guid("1831f072-76ad-4810-bff6-180b1a13e7fe");
        // Kept in a variable because the impact row further down must point at this exact flow.
        var flowTest1ToYou = new System.Guid("9159322c-452f-46aa-8f8d-f53bca6e26da");

        // Three roles and seven flows: six of them end at You (one from Test1, five from Test2)
        // and one goes from You to Test1.
        var holoMap = new FullHoloMapDto
        {
            Id    = renriren.HoloMapId,
            Roles = new List<Role>
            {
                new Role { Id = youId,  Name = "You",   IsYou = true,  CollabId = System.Guid.Empty,                                  Description = "dd", MapX = -358f, MapY =  27f },
                new Role { Id = test1Id, Name = "Test1", IsYou = false, CollabId = new System.Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Description = "dd", MapX =    6f, MapY = -164f },
                new Role { Id = test2Id, Name = "Test2", IsYou = false, CollabId = new System.Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Description = "rtw", MapX = -582f, MapY = -305f }
            },
            Flows = new List<Flow>
            {
                new Flow { Id = flowTest1ToYou,                                       FromRoleId = test1Id, ToRoleId = youId,   Label = "dd", IsTangible = true  },
                new Flow { Id = new System.Guid("c33b2fc6-218c-4971-9b73-93046e7c0245"), FromRoleId = test2Id, ToRoleId = youId,   Label = "aa", IsTangible = false },
                new Flow { Id = new System.Guid("567df3f1-d0ef-489f-a4cb-eb2dbd1a27d5"), FromRoleId = youId,   ToRoleId = test1Id, Label = "dd", IsTangible = true  },
                new Flow { Id = new System.Guid("c32afb97-468f-4424-81c4-98a5965ffddf"), FromRoleId = test2Id, ToRoleId = youId,   Label = "gg", IsTangible = true  },
                new Flow { Id = new System.Guid("7691a44b-efa2-4d51-8a25-a377491ca4fc"), FromRoleId = test2Id, ToRoleId = youId,   Label = "ggg", IsTangible = true },
                new Flow { Id = new System.Guid("80f297ba-7c8e-460e-89f4-9116abbf23ed"), FromRoleId = test2Id, ToRoleId = youId,   Label = "hhh", IsTangible = true },
                new Flow { Id = new System.Guid("9f35ee69-f925-4aa6-bb35-000e60eee5cd"), FromRoleId = test2Id, ToRoleId = youId,   Label = "hh", IsTangible = true  },
            }
        };
        // The returned map, not the local one, is used from here on, so roles and flows match what
        // the backend stored.
        var savedMap = await ApiService.Instance.UpsertHoloMapAsync(holoMap);
        // A failure stops seeding here; the RENRIREN already exists on the backend, but VNAs stays
        // empty.
        if (savedMap == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 5: HoloMap konnte nicht gespeichert werden.");
            return;
        }

        // Wertaustauschanalyse: Test1 als Quelle, Test2 als Senke, je mit Begründung.
        var exchange = new FullExchangeAnalysisDto
        {
            Id             = renriren.ExchangeAnalysisId,
            Sources        = savedMap.Roles.Where(r => r.Id == test1Id).ToList(),
            Sinks          = savedMap.Roles.Where(r => r.Id == test2Id).ToList(),
            SourceReasons  = new Dictionary<string, string> { [test1Id.ToString()] = "ff" },
            SinkReasons    = new Dictionary<string, string> { [test2Id.ToString()] = "gg" },
            QuestionAnswers = new Dictionary<int, string> { [0] = "aa" }
        };
        // The roles in Sources and Sinks are filtered from savedMap by Id, so they stay empty if
        // the backend returned other Ids; the reason dictionaries are keyed by the role Id as
        // string. This result has no null check, so a null just becomes the mirrored
        // ExchangeAnalysis.
        var savedExchange = await ApiService.Instance.UpsertExchangeAnalysisAsync(exchange);

        // Wirkungsanalyse mit einer Zeile für den Flow Test1 → You
        var impact = await ApiService.Instance.CreateImpactAnalysisAsync(renriren.Id);
        // A failure leaves HoloMap and exchange analysis stored on the backend but not mirrored
        // into VNAs.
        if (impact == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 5: Wirkungsanalyse konnte nicht angelegt werden.");
            return;
        }

        // Keys 0 to 7 hold answers and keys 100 to 107 the text next to them; key 0 is present but
        // null while keys 1 to 7 carry a value, e.g. key 6 is "2" paired with key 106.
        var row = new AddRowToAnalysisDto
        {
            FlowId   = flowTest1ToYou,
            RowLabel = "dd",
            Values   = new Dictionary<int, string>
            {
                [0]   = null,
                [100] = "asdfasdfasdf",
                [1]   = "1", [101] = "asdfasdfasdf",
                [2]   = "0", [102] = "asdfasdfasdf",
                [3]   = "0", [103] = "asdfasdfasdf",
                [4]   = "1", [104] = "asdfasdfasdf",
                [5]   = "1", [105] = "asdfasdfasdf",
                [6]   = "2", [106] = "asdfasdfasdf",
                [7]   = "1", [107] = "asdfasdfasdf"
            }
        };
        // The result of adding the row is not inspected; the reload below is what brings the row
        // into the local copy.
        await ApiService.Instance.AddImpactRowAsync(impact.Id, row);
        // Reloading picks up the added row; if the reload returns null, the mirror falls back to
        // the analysis as it was created, without the row.
        var reloadedImpact = await ApiService.Instance.GetImpactAnalysisAsync(impact.Id);

        // Replaces the list instead of appending, so the session holds exactly this one RENRIREN
        // even if something was there before.
        ToolSessionData.Instance.VNAs = new List<FullRenrirenDto>
        {
            new FullRenrirenDto
            {
                Id = renriren.Id,
                ExchangeAnalysis = savedExchange,
                HoloMap = savedMap,
                ImpactAnalysis = reloadedImpact ?? impact
            }
        };

        // Reached only when RENRIREN, HoloMap and impact analysis were all created.
        Debug.Log("<color=green>[TestSessionManager]</color> Testfall 5: RENRIREN/HoloMap/Wertaustauschanalyse/Wirkungsanalyse angelegt.");
    }

    // Testfall 6: legt ein RENRIREN mit je einem Flow zu/von "You" und eine Wirkungsanalyse-Zeile für den Flow zu "You" an.
    private async Task SeedImpactToInnovationTransitionTestDataAsync()
    {
        // Same guard and early-exit pattern as case 5; each failure below leaves earlier backend
        // records unmirrored.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Testfall-6-Daten werden nicht angelegt.");
            return;
        }

        // Supplies HoloMapId and ExchangeAnalysisId for the records built below.
        var renriren = await ApiService.Instance.CreateRenrirenAsync(ToolSessionData.Instance.Id);
        if (renriren == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 6: RENRIREN konnte nicht angelegt werden.");
            return;
        }

        // Readable fixed Ids; the second group is 0001 here, 0002 in case 7 and 0003 in case 8, so
        // role and flow Ids of the three seeders never coincide.
        var youId    = new System.Guid("a1b2c3d4-0001-4000-8000-000000000001");
        var test1Id  = new System.Guid("a1b2c3d4-0001-4000-8000-000000000002");
        var flowToYou = new System.Guid("a1b2c3d4-0001-4000-8000-000000000003");
        var flowFromYou = new System.Guid("a1b2c3d4-0001-4000-8000-000000000004");

        // Two roles with one flow each way between You and Test1; Test1's CollabId is the Id of
        // the single collaborator that BuildCase6 adds.
        var holoMap = new FullHoloMapDto
        {
            Id    = renriren.HoloMapId,
            Roles = new List<Role>
            {
                new Role { Id = youId,   Name = "You",   IsYou = true,  CollabId = System.Guid.Empty, Description = "Testrolle",            MapX = -200f, MapY = 0f },
                new Role { Id = test1Id, Name = "Test1", IsYou = false, CollabId = new System.Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Description = "Kollaborateur", MapX = 200f, MapY = 0f }
            },
            Flows = new List<Flow>
            {
                new Flow { Id = flowToYou,   FromRoleId = test1Id, ToRoleId = youId,   Label = "Zu mir hin",   IsTangible = true },
                new Flow { Id = flowFromYou, FromRoleId = youId,   ToRoleId = test1Id, Label = "Von mir weg",   IsTangible = true }
            }
        };
        // The saved map is what gets mirrored into the session.
        var savedMap = await ApiService.Instance.UpsertHoloMapAsync(holoMap);
        if (savedMap == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 6: HoloMap konnte nicht gespeichert werden.");
            return;
        }

        // Created empty; the single row follows.
        var impact = await ApiService.Instance.CreateImpactAnalysisAsync(renriren.Id);
        if (impact == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 6: Wirkungsanalyse konnte nicht angelegt werden.");
            return;
        }

        // The row belongs to the flow into You; key 0 is null, keys 1 to 6 carry values and key
        // 100 holds the free text, with no key 7 or further 10x keys.
        var row = new AddRowToAnalysisDto
        {
            FlowId   = flowToYou,
            RowLabel = "Zu mir hin",
            Values   = new Dictionary<int, string>
            {
                [0]   = null,
                [100] = "Testantwort für die Freitextfrage",
                [1]   = "0", [2] = "1", [3] = "0", [4] = "1", [5] = "1", [6] = "0"
            }
        };
        // Result not checked; the reload below decides what the session sees.
        await ApiService.Instance.AddImpactRowAsync(impact.Id, row);
        // Falls back to the bare created analysis if the reload returns null.
        var reloadedImpact = await ApiService.Instance.GetImpactAnalysisAsync(impact.Id);

        // No exchange analysis is filled in this case; a DTO holding only the RENRIREN's
        // ExchangeAnalysisId stands in for it, or null when that Id is Guid.Empty.
        ToolSessionData.Instance.VNAs = new List<FullRenrirenDto>
        {
            new FullRenrirenDto
            {
                Id = renriren.Id,
                HoloMap = savedMap,
                ExchangeAnalysis = renriren.ExchangeAnalysisId != System.Guid.Empty ? new FullExchangeAnalysisDto { Id = renriren.ExchangeAnalysisId } : null,
                ImpactAnalysis = reloadedImpact ?? impact
            }
        };

        // Reached only when RENRIREN, HoloMap and impact analysis were all created.
        Debug.Log("<color=green>[TestSessionManager]</color> Testfall 6: RENRIREN mit je einem Flow zu/von \"You\" angelegt (Wirkungsanalyse-Flow 7/8 beantwortet).");
    }

    // Testfall 7: legt ein RENRIREN mit zwei Flows von "You" weg und eine Innovationsanalyse-Zeile für "Zu Test1" an.
    private async Task SeedInnovationToNewFlowCreationTransitionTestDataAsync()
    {
        // Same guard as the other seeders; an early exit leaves VNAs as the builder's empty list.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Testfall-7-Daten werden nicht angelegt.");
            return;
        }

        // The RENRIREN's HoloMapId is reused by the map upsert below.
        var renriren = await ApiService.Instance.CreateRenrirenAsync(ToolSessionData.Instance.Id);
        if (renriren == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 7: RENRIREN konnte nicht angelegt werden.");
            return;
        }

        // Second group 0002 keeps these Ids apart from cases 6 and 8.
        var youId    = new System.Guid("a1b2c3d4-0002-4000-8000-000000000001");
        var test1Id  = new System.Guid("a1b2c3d4-0002-4000-8000-000000000002");
        var test2Id  = new System.Guid("a1b2c3d4-0002-4000-8000-000000000003");
        var flowToTest1 = new System.Guid("a1b2c3d4-0002-4000-8000-000000000004");
        var flowToTest2 = new System.Guid("a1b2c3d4-0002-4000-8000-000000000005");

        // Both flows start at You, one to each collaborator, and none ends at You; the two
        // CollabIds are the Ids of the collaborators BuildCase7 adds.
        var holoMap = new FullHoloMapDto
        {
            Id    = renriren.HoloMapId,
            Roles = new List<Role>
            {
                new Role { Id = youId,   Name = "You",   IsYou = true,  CollabId = System.Guid.Empty,                                  Description = "Testrolle",          MapX = -200f, MapY =  0f },
                new Role { Id = test1Id, Name = "Test1", IsYou = false, CollabId = new System.Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Description = "Kollaborateur 1", MapX =  200f, MapY =  100f },
                new Role { Id = test2Id, Name = "Test2", IsYou = false, CollabId = new System.Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Description = "Kollaborateur 2", MapX =  200f, MapY = -100f }
            },
            Flows = new List<Flow>
            {
                new Flow { Id = flowToTest1, FromRoleId = youId, ToRoleId = test1Id, Label = "Zu Test1", IsTangible = true },
                new Flow { Id = flowToTest2, FromRoleId = youId, ToRoleId = test2Id, Label = "Zu Test2", IsTangible = true }
            }
        };
        // Later steps use the saved map rather than the local DTO.
        var savedMap = await ApiService.Instance.UpsertHoloMapAsync(holoMap);
        if (savedMap == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 7: HoloMap konnte nicht gespeichert werden.");
            return;
        }

        // The value creation analysis is what this case's log and summary call the innovation
        // analysis.
        var innovation = await ApiService.Instance.CreateValueCreationAnalysisAsync(renriren.Id);
        if (innovation == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 7: Innovationsanalyse konnte nicht angelegt werden.");
            return;
        }

        // Only the flow to Test1 gets a row; the flow to Test2 stays without one. Keys as in case
        // 6: key 0 null, keys 1 to 6 set, free text at key 100.
        var row = new AddRowToAnalysisDto
        {
            FlowId   = flowToTest1,
            RowLabel = "Zu Test1",
            Values   = new Dictionary<int, string>
            {
                [0]   = null,
                [100] = "Testantwort für die Freitextfrage",
                [1]   = "0", [2] = "1", [3] = "0", [4] = "1", [5] = "1", [6] = "0"
            }
        };
        // Result not checked; the reload below brings the row into the mirror.
        await ApiService.Instance.AddValueCreationRowAsync(innovation.Id, row);
        // Falls back to the bare created analysis if the reload returns null.
        var reloadedInnovation = await ApiService.Instance.GetValueCreationAnalysisAsync(innovation.Id);

        // Only ValueCreationAnalysis is filled here; ImpactAnalysis stays at the DTO's default.
        ToolSessionData.Instance.VNAs = new List<FullRenrirenDto>
        {
            new FullRenrirenDto
            {
                Id = renriren.Id,
                HoloMap = savedMap,
                ExchangeAnalysis = renriren.ExchangeAnalysisId != System.Guid.Empty ? new FullExchangeAnalysisDto { Id = renriren.ExchangeAnalysisId } : null,
                ValueCreationAnalysis = reloadedInnovation ?? innovation
            }
        };

        // Reached only when RENRIREN, HoloMap and innovation analysis were all created.
        Debug.Log("<color=green>[TestSessionManager]</color> Testfall 7: RENRIREN mit zwei Flows von \"You\" weg angelegt (Innovations-Flow 'Zu Test1' 7/8 beantwortet).");
    }

    // Testfall 8: legt ein RENRIREN mit zwei Flows von "You" weg, je eine Innovationsanalyse-Zeile pro Flow und
    // je eine Zeile der "Findung neuer Wertflüsse/Rollen" pro Flow an.
    private async Task SeedNewFlowCreationToTutorial10TransitionTestDataAsync()
    {
        // Same guard; this seeder creates the most records, so a failure further down leaves more
        // backend data without a local mirror.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Testfall-8-Daten werden nicht angelegt.");
            return;
        }

        // HoloMapId and ExchangeAnalysisId of this RENRIREN are reused below.
        var renriren = await ApiService.Instance.CreateRenrirenAsync(ToolSessionData.Instance.Id);
        if (renriren == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 8: RENRIREN konnte nicht angelegt werden.");
            return;
        }

        // Second group 0003 keeps these apart from cases 6 and 7; the CollabIds below use their
        // own set, matching the collaborators BuildCase8 adds.
        var youId    = new System.Guid("a1b2c3d4-0003-4000-8000-000000000001");
        var test1Id  = new System.Guid("a1b2c3d4-0003-4000-8000-000000000002");
        var test2Id  = new System.Guid("a1b2c3d4-0003-4000-8000-000000000003");
        var flowToTest1 = new System.Guid("a1b2c3d4-0003-4000-8000-000000000004");
        var flowToTest2 = new System.Guid("a1b2c3d4-0003-4000-8000-000000000005");

        // Same shape as case 7: two flows leaving You, one to each collaborator.
        var holoMap = new FullHoloMapDto
        {
            Id    = renriren.HoloMapId,
            Roles = new List<Role>
            {
                new Role { Id = youId,   Name = "You",   IsYou = true,  CollabId = System.Guid.Empty, Description = "Testrolle",            MapX = -200f, MapY =  0f },
                new Role { Id = test1Id, Name = "Test1", IsYou = false, CollabId = new System.Guid("9c6f3a10-0003-4000-8000-000000000001"), Description = "Kollaborateur 1", MapX =  200f, MapY =  100f },
                new Role { Id = test2Id, Name = "Test2", IsYou = false, CollabId = new System.Guid("9c6f3a10-0003-4000-8000-000000000002"), Description = "Kollaborateur 2", MapX =  200f, MapY = -100f }
            },
            Flows = new List<Flow>
            {
                new Flow { Id = flowToTest1, FromRoleId = youId, ToRoleId = test1Id, Label = "Zu Test1", IsTangible = true },
                new Flow { Id = flowToTest2, FromRoleId = youId, ToRoleId = test2Id, Label = "Zu Test2", IsTangible = true }
            }
        };
        // The saved map is mirrored into the session at the end.
        var savedMap = await ApiService.Instance.UpsertHoloMapAsync(holoMap);
        if (savedMap == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 8: HoloMap konnte nicht gespeichert werden.");
            return;
        }

        // Gets one row per flow below.
        var innovation = await ApiService.Instance.CreateValueCreationAnalysisAsync(renriren.Id);
        if (innovation == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 8: Innovationsanalyse konnte nicht angelegt werden.");
            return;
        }

        // Unlike cases 6 and 7, keys 0 to 6 all carry values and the free text sits at key 107
        // instead of key 100.
        var rowComplete = new AddRowToAnalysisDto
        {
            FlowId   = flowToTest1,
            RowLabel = "Zu Test1",
            Values   = new Dictionary<int, string>
            {
                [0]   = "0", [1] = "0", [2] = "1", [3] = "0", [4] = "1", [5] = "1", [6] = "0", [107] = "Testantwort für die Freitextfrage"
            }
        };
        // Rows are added one after the other, so the Test1 row is sent before the Test2 row.
        await ApiService.Instance.AddValueCreationRowAsync(innovation.Id, rowComplete);

        // Targets the flow to Test2; its Values match rowComplete's key for key.
        var rowIncomplete = new AddRowToAnalysisDto
        {
            FlowId   = flowToTest2,
            RowLabel = "Zu Test2",
            Values   = new Dictionary<int, string>
            {
                [0]   = "0", [1] = "0", [2] = "1", [3] = "0", [4] = "1", [5] = "1", [6] = "0", [107] = "Testantwort für die Freitextfrage"
            }
        };
        // Result not checked; the reload below reflects whatever the backend stored.
        await ApiService.Instance.AddValueCreationRowAsync(innovation.Id, rowIncomplete);

        // Reloaded once, after both rows, and before the second analysis is created.
        var reloadedInnovation = await ApiService.Instance.GetValueCreationAnalysisAsync(innovation.Id);

        // A failure here returns after both innovation rows are already stored, with VNAs not yet
        // mirrored.
        var newFlowCreation = await ApiService.Instance.CreateNewFlowCreationAnalysisAsync(renriren.Id);
        if (newFlowCreation == null)
        {
            Debug.LogError("[TestSessionManager] Testfall 8: 'Findung neuer Wertflüsse/Rollen' konnte nicht angelegt werden.");
            return;
        }

        // Key 0 is null with text at key 100, keys 1 and 2 carry "1" and "0", and keys 3, 103, 4
        // and 104 are present but null.
        var newFlowRowComplete = new AddRowToAnalysisDto
        {
            FlowId   = flowToTest1,
            RowLabel = "Zu Test1",
            Values   = new Dictionary<int, string>
            {
                [0]   = null,
                [100] = "Testantwort zur Erweiterung des Wertflusses",
                [1]   = "1", [2] = "0", [3] = null, [103] = null, [4] = null, [104] = null
            }
        };
        // Added before the Test2 row, keeping the same order as the innovation rows.
        await ApiService.Instance.AddNewFlowCreationRowAsync(newFlowCreation.Id, newFlowRowComplete);

        // Differs from the Test1 row by swapped values at keys 1 and 2 and by having no keys 4 or
        // 104.
        var newFlowRowIncomplete = new AddRowToAnalysisDto
        {
            FlowId   = flowToTest2,
            RowLabel = "Zu Test2",
            Values   = new Dictionary<int, string>
            {
                [0]   = null, [100] = "Testantwort zur Erweiterung des Wertflusses", [1] = "0", [2] = "1",
                [3] = null, [103] = null
            }
        };
        // Result not checked; the reload follows.
        await ApiService.Instance.AddNewFlowCreationRowAsync(newFlowCreation.Id, newFlowRowIncomplete);

        // Falls back to the created analysis if the reload returns null.
        var reloadedNewFlow = await ApiService.Instance.GetNewFlowCreationAnalysisAsync(newFlowCreation.Id);

        ToolSessionData.Instance.VNAs = new List<FullRenrirenDto>
        {
            new FullRenrirenDto
            {
                Id = renriren.Id,
                HoloMap = savedMap,
                ExchangeAnalysis = renriren.ExchangeAnalysisId != System.Guid.Empty ? new FullExchangeAnalysisDto { Id = renriren.ExchangeAnalysisId } : null,
                ValueCreationAnalysis = reloadedInnovation ?? innovation,
                NewFlowCreationAnalysis = reloadedNewFlow ?? newFlowCreation
            }
        };

        // Reached only when every create call above returned a result.
        Debug.Log("<color=green>[TestSessionManager]</color> Testfall 8: RENRIREN mit zwei Flows von \"You\" weg angelegt ('Zu Test1' komplett inkl. 5-Fragen-Bogen, 'Zu Test2' 8/8 Innovationsfragen + 4/5 Zusatzfragen beantwortet).");
    }

    /// <summary>
    /// Empties backend data for the test run, with the production check placed before the token
    /// check so it holds even for a valid login.
    /// </summary>
    private async Task WipeDatabaseAsync()
    {
        // Harter Schutz: gegen den Produktivserver wird die Datenbank nie geleert.
        if (IsProductionBackend)
        {
            Debug.LogError("<color=red>[TestSessionManager]</color> Datenbank-Leerung auf dem Produktivserver blockiert – 'wipeDatabaseBeforeTest' wirkt nur gegen LocalDevelopment/Custom.");
            return;
        }
        // A missing token also skips the wipe, so a failed login never leads to a wipe call.
        if (BaseApiClient.Instance == null || string.IsNullOrEmpty(BaseApiClient.Instance.JwtToken))
        {
            Debug.LogWarning("[TestSessionManager] Kein Token – Datenbank wird nicht geleert.");
            return;
        }
        // Only a success flag is reported; the run continues either way.
        var ok = await ApiService.Instance.WipeDatabaseAsync();
        Debug.Log(ok
            ? "<color=orange>[TestSessionManager]</color> Datenbank geleert (außer Nutzerkonten) – frischer Teststand."
            : "[TestSessionManager] Datenbank konnte nicht geleert werden.");
    }

    /// <summary>
    /// Fills BaseApiClient's JwtToken and CurrentUserId from a login with the inspector
    /// credentials; every failure path only logs, so initialization keeps going and later steps
    /// skip on the missing token.
    /// </summary>
    private async Task AuthenticateAsync()
    {
        if (string.IsNullOrWhiteSpace(testUsername) || string.IsNullOrWhiteSpace(testPassword))
        {
            Debug.LogWarning("[TestSessionManager] Keine Test-Credentials gesetzt – Backend-Sync nicht möglich.");
            return;
        }
        // Exceptions from the login call are caught below and logged with their message only.
        try
        {
            var dto      = new LoginDto { UsernameOrEmail = testUsername, Password = testPassword };
            var response = await ApiService.Instance.LoginAsync(dto);
            // Any of a null response, Success false or an empty token counts as failure, and
            // nothing is written to BaseApiClient.
            if (response == null || !response.Success || string.IsNullOrEmpty(response.Token))
            {
                Debug.LogError("[TestSessionManager] Auto-Login fehlgeschlagen – prüfe Credentials und Backend.");
                return;
            }
            // From here on, every token check in this class passes.
            BaseApiClient.Instance.JwtToken      = response.Token;
            BaseApiClient.Instance.CurrentUserId = response.UserId.Value;
            Debug.Log("[TestSessionManager] Auto-Login erfolgreich – Backend-Sync aktiv.");
        }
        catch (Exception e) { Debug.LogError("[TestSessionManager] Auto-Login Exception: " + e.Message); }
    }

    // ─── Test-Fälle ──────────────────────────────────────────────────────────

    // Der im Inspektor gesetzte testGuide; ohne Instanz der Tiger.
    public static GuideEnum SelectedGuideType =>
        Instance != null ? Instance.testGuide : GuideEnum.Tiger;

    /// <summary>
    /// The baseline: every listed flag false, no diary, no collaborators and no RENRIRENs. The
    /// session Id is the same in every builder, while this HostId matches the diary's HostId.
    /// </summary>
    private static FullToolInstanceDto BuildCase1()
    {
        return new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = false,
            Introduction2Finished = false,
            ShootTutorialFinished = false,
            InputTutorialFinished = false,
            FirstRoomFinished = false,
            Principle1TutorialFinished = false,
            Principle2TutorialFinished = false,
            Principle2Tutorial2Finished = false,
            Principle2Tutorial3Finished = false,
            Principle3TutorialFinished = false,
            Principle4TutorialFinished = false,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = false,
            Principle2CanvasActive = false,
            Principle3CanvasActive = false,
            Principle4CanvasActive = false,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Collabs = new List<Collab>(),
            Diary = null,
            PlayerPosition = new UnityVisualization
            {
                Position = new SerializableVector3(14.818f, 0.055f, 14.46f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 181.75026f, 0f)
            },
            Guide = new Guide
            {
                Type = SelectedGuideType,
                GuidePosition = new UnityVisualization
                {
                    Position = new SerializableVector3(14.745993f, 0.08000658f, 12.103531f),
                    Scale = new SerializableVector3(1f, 1f, 1f),
                    Rotation = new SerializableVector3(0f, 1.7502561f, 0f)
                }
            }
        };
    }

    /// <summary>
    /// Same as BuildCase1 except that the intro, first-room and Principle1 tutorial flags and
    /// Principle1CanvasActive are true, with player and guide placed elsewhere.
    /// </summary>
    private static FullToolInstanceDto BuildCase2()
    {
        return new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle2TutorialFinished = false,
            Principle2Tutorial2Finished = false,
            Principle2Tutorial3Finished = false,
            Principle3TutorialFinished = false,
            Principle4TutorialFinished = false,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = false,
            Principle3CanvasActive = false,
            Principle4CanvasActive = false,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Collabs = new List<Collab>(),
            Diary = null,
            PlayerPosition = new UnityVisualization
            {
                Position = new SerializableVector3(5.358027f, 2.99198f, -1.578701f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 232.42378f, 0f)
            },
            Guide = new Guide
            {
                Type = SelectedGuideType,
                GuidePosition = new UnityVisualization
                {
                    Position = new SerializableVector3(3.772941f, 2.991985f, -2.798333f),
                    Scale = new SerializableVector3(1f, 1f, 1f),
                    Rotation = new SerializableVector3(0f, 52.42379f, 0f)
                }
            }
        };
    }

    // Case3: Prinzipien 1-3 durchgespielt, Tagebuch vorhanden; der Guide wartet auf "Principle3Tutorial2".
    private static FullToolInstanceDto BuildCase3()
    {
        // Uses a HostId that differs from most cases and from BuildTestDiary's HostId; it also
        // sets DiaryUnlocked, Principle1Tutorial2/3 and DesktopTutorialFinished, which BuildCase1
        // and BuildCase2 leave at the DTO's defaults. Principle3Tutorial2Finished is not set here,
        // matching the guide's pending key.
        return new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("48f4daa8-2b05-472f-8602-7d2301e3a2ed"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle4TutorialFinished = false,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            DesktopTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = false,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Collabs = new List<Collab>(),
            Diary = BuildTestDiary(),
            PlayerPosition = new UnityVisualization
            {
                Position = new SerializableVector3(-0.6710594f, 2.9919796f, -2.6995542f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 350.07172f, 0f)
            },
            Guide = new Guide
            {
                Type = SelectedGuideType,
                GuidePosition = new UnityVisualization
                {
                    Position = new SerializableVector3(-1.897999f, 3.743f, 6.258f),
                    Scale = new SerializableVector3(1f, 1f, 1f),
                    Rotation = new SerializableVector3(0f, 2.2458405f, 0f)
                },
                IsWaitingForInteraction = true,
                PendingTutorialKey = "Principle3Tutorial2"
            }
        };
    }

    // Case4: Prinzipien 1-4 durchgespielt, Tagebuch vorhanden, zwei Kollaborateure.
    private static FullToolInstanceDto BuildCase4()
    {
        // Collabs, PlayerPosition and Guide are assigned after the initializer; unlike Case3,
        // Principle3Tutorial2Finished is true and all four canvases are active.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = BuildTestDiary()
        };

        // Their Ids equal the CollabIds of Test1 and Test2 in the case 5 and case 7 seeders.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Name = "Test1", MaterialName = "Blue" },
            new Collab { Id = new Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Name = "Test2", MaterialName = "Blue 3" }
        };

        // Also reused by BuildCase9.
        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(-1.6113373f, 2.9909797f, 11.579325f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 265.52634f, 0f)
        };

        // The same guide placement is reused by cases 5 to 9; unlike Case3 no pending tutorial key
        // is set.
        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case5: wie Case4, zusätzlich RENRIREN-Tutorials 1-7 abgeschlossen.
    private static FullToolInstanceDto BuildCase5()
    {
        // Same flags as BuildCase4 plus RENRIREN tutorials 1 to 7, including the 3_1 and 6_1
        // steps; RENRIREN tutorials 8 to 10 stay false.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = true,
            RenrirenTutorial2Finished = true,
            RenrirenTutorial3Finished = true,
            RenrirenTutorial3_1Finished = true,
            RenrirenTutorial4Finished = true,
            RenrirenTutorial5Finished = true,
            RenrirenTutorial6Finished = true,
            RenrirenTutorial6_1Finished = true,
            RenrirenTutorial7Finished = true,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = BuildTestDiary()
        };

        // Matches the roles Test1 and Test2 that SeedImpactAnalysisTestDataAsync creates.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Name = "Test1", MaterialName = "Blue" },
            new Collab { Id = new Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Name = "Test2", MaterialName = "Blue 3" }
        };

        // Shared by cases 5 to 8.
        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(1.7576818f, 2.9919798f, 10.826521f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 11.526324f, 0f)
        };

        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case6: wie Case5, aber nur mit dem Kollaborateur Test1.
    private static FullToolInstanceDto BuildCase6()
    {
        // The flags are identical to BuildCase5; the only difference is the single collaborator
        // below.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = true,
            RenrirenTutorial2Finished = true,
            RenrirenTutorial3Finished = true,
            RenrirenTutorial3_1Finished = true,
            RenrirenTutorial4Finished = true,
            RenrirenTutorial5Finished = true,
            RenrirenTutorial6Finished = true,
            RenrirenTutorial6_1Finished = true,
            RenrirenTutorial7Finished = true,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = BuildTestDiary()
        };

        // The Id equals Test1's CollabId in SeedImpactToInnovationTransitionTestDataAsync.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Name = "Test1", MaterialName = "Blue" }
        };

        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(1.7576818f, 2.9919798f, 10.826521f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 11.526324f, 0f)
        };

        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case7: wie Case5, zusätzlich RENRIREN-Tutorial 8 abgeschlossen.
    private static FullToolInstanceDto BuildCase7()
    {
        // BuildCase5's flags with RenrirenTutorial8Finished also true.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = true,
            RenrirenTutorial2Finished = true,
            RenrirenTutorial3Finished = true,
            RenrirenTutorial3_1Finished = true,
            RenrirenTutorial4Finished = true,
            RenrirenTutorial5Finished = true,
            RenrirenTutorial6Finished = true,
            RenrirenTutorial6_1Finished = true,
            RenrirenTutorial7Finished = true,
            RenrirenTutorial8Finished = true,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = BuildTestDiary()
        };

        // Their Ids equal the CollabIds the case 7 seeder gives Test1 and Test2.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Name = "Test1", MaterialName = "Blue" },
            new Collab { Id = new Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Name = "Test2", MaterialName = "Blue 3" }
        };

        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(1.7576818f, 2.9919798f, 10.826521f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 11.526324f, 0f)
        };

        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case8: RENRIREN-Tutorials 1-9 abgeschlossen und als gesehen markiert, Kollaborateure passend zu Testfall 8.
    private static FullToolInstanceDto BuildCase8()
    {
        // RENRIREN tutorials 1 to 9 finished, and the only builder that fills
        // SeenRenrirenTutorials; its strings are taken as written, so renaming a tutorial key
        // elsewhere needs the same change here.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = true,
            Principle1Tutorial3Finished = true,
            DiaryUnlocked = true,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = true,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = true,
            RenrirenTutorial2Finished = true,
            RenrirenTutorial3Finished = true,
            RenrirenTutorial3_1Finished = true,
            RenrirenTutorial4Finished = true,
            RenrirenTutorial5Finished = true,
            RenrirenTutorial6Finished = true,
            RenrirenTutorial6_1Finished = true,
            RenrirenTutorial7Finished = true,
            RenrirenTutorial8Finished = true,
            RenrirenTutorial9Finished = true,
            RenrirenTutorial10Finished = false,
            SeenRenrirenTutorials = new List<string>
            {
                "RENRIRENTutorial1",
                "RENRIRENTutorial2",
                "RENRIRENTutorial3",
                "RENRIRENTutorial3.1",
                "RENRIRENTutorial4",
                "RENRIRENTutorial5",
                "RENRIRENTutorial6",
                "RENRIRENTutorial6_1",
                "RENRIRENTutorial7",
                "RENRIRENTutorial8",
                "RENRIRENTutorial9"
            },
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = BuildTestDiary()
        };

        // These Ids differ from the other cases and equal the CollabIds in
        // SeedNewFlowCreationToTutorial10TransitionTestDataAsync.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("9c6f3a10-0003-4000-8000-000000000001"), Name = "Test1", MaterialName = "Blue" },
            new Collab { Id = new Guid("9c6f3a10-0003-4000-8000-000000000002"), Name = "Test2", MaterialName = "Blue 3" }
        };

        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(1.7576818f, 2.9919798f, 10.826521f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 11.526324f, 0f)
        };

        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case9: bei Prinzip 4 wie Case4, aber ohne Tagebuch und mit offenen Tagebuch-Schritten.
    private static FullToolInstanceDto BuildCase9()
    {
        // Like BuildCase4, but DiaryUnlocked, Principle1Tutorial2, Principle1Tutorial3 and
        // Principle2Tutorial2 are false and Diary is null, so UpsertTestDiaryAsync sends nothing.
        var dto = new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            DesktopTutorialFinished = false,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = false,
            Principle1Tutorial3Finished = false,
            DiaryUnlocked = false,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = false,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle3Tutorial2Finished = true,
            Principle4TutorialFinished = true,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = true,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Diary = null
        };

        // Same two collaborators as BuildCase4.
        dto.Collabs = new List<Collab>
        {
            new Collab { Id = new Guid("32562efe-9343-4699-8fc6-94e0491e0355"), Name = "Test1", MaterialName = "Blue" },
            new Collab { Id = new Guid("744e9312-ca1e-406c-b1cc-61424be8ea54"), Name = "Test2", MaterialName = "Blue 3" }
        };

        // Same player position as BuildCase4.
        dto.PlayerPosition = new UnityVisualization
        {
            Position = new SerializableVector3(-1.6113373f, 2.9909797f, 11.579325f),
            Scale = new SerializableVector3(1f, 1f, 1f),
            Rotation = new SerializableVector3(0f, 265.52634f, 0f)
        };

        dto.Guide = new Guide
        {
            Type = SelectedGuideType,
            GuidePosition = new UnityVisualization
            {
                Position = new SerializableVector3(-3.605244f, 3.2229378f, 11.423324f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 85.52634f, 0f)
            }
        };

        return dto;
    }

    // Case10: bei Prinzip 3 wie Case3, aber ohne Tagebuch und mit offenen Tagebuch-Schritten.
    private static FullToolInstanceDto BuildCase10()
    {
        // Like BuildCase3, including its HostId, guide position and pending key, but
        // DiaryUnlocked, Principle1Tutorial2/3 and Principle2Tutorial2 are false and Diary is
        // null.
        return new FullToolInstanceDto
        {
            Id = new Guid("632a658c-5801-4752-aa2c-ea389bd01160"),
            HostId = new Guid("48f4daa8-2b05-472f-8602-7d2301e3a2ed"),
            Status = "Active",
            CurrentDiaryPageIndex = 0,
            IntroductionFinished = true,
            Introduction2Finished = true,
            ShootTutorialFinished = true,
            InputTutorialFinished = true,
            FirstRoomFinished = true,
            Principle1TutorialFinished = true,
            Principle1Tutorial2Finished = false,
            Principle1Tutorial3Finished = false,
            DiaryUnlocked = false,
            Principle2TutorialFinished = true,
            Principle2Tutorial2Finished = false,
            Principle2Tutorial3Finished = true,
            Principle3TutorialFinished = true,
            Principle4TutorialFinished = false,
            HoloMapTutorialFinished = false,
            EchangeAnalysisTutorialFinished = false,
            ImpactAnalysisTutorialFinished = false,
            TheoryRoomTutorialFinished = false,
            PJBLOverviewTutorialFinished = false,
            DesktopTutorialFinished = false,
            RenrirenTutorial1Finished = false,
            RenrirenTutorial2Finished = false,
            RenrirenTutorial3Finished = false,
            RenrirenTutorial4Finished = false,
            RenrirenTutorial5Finished = false,
            RenrirenTutorial6Finished = false,
            RenrirenTutorial7Finished = false,
            RenrirenTutorial8Finished = false,
            RenrirenTutorial9Finished = false,
            RenrirenTutorial10Finished = false,
            Principle1TheoryFinished = false,
            Principle2TheoryFinished = false,
            Principle3TheoryFinished = false,
            Principle4TheoryFinished = false,
            Principle5TheoryFinished = false,
            Principle6TheoryFinished = false,
            Principle7TheoryFinished = false,
            Principle8TheoryFinished = false,
            Principle1CanvasActive = true,
            Principle2CanvasActive = true,
            Principle3CanvasActive = true,
            Principle4CanvasActive = false,
            Principle5CanvasActive = false,
            Principle6CanvasActive = false,
            Principle7CanvasActive = false,
            Principle8CanvasActive = false,
            VNAs = new List<FullRenrirenDto>(),
            Collabs = new List<Collab>(),
            Diary = null,
            PlayerPosition = new UnityVisualization
            {
                Position = new SerializableVector3(-0.6710594f, 2.9919796f, -2.6995542f),
                Scale = new SerializableVector3(1f, 1f, 1f),
                Rotation = new SerializableVector3(0f, 350.07172f, 0f)
            },
            Guide = new Guide
            {
                Type = SelectedGuideType,
                GuidePosition = new UnityVisualization
                {
                    Position = new SerializableVector3(-1.897999f, 3.743f, 6.258f),
                    Scale = new SerializableVector3(1f, 1f, 1f),
                    Rotation = new SerializableVector3(0f, 2.2458405f, 0f)
                },
                IsWaitingForInteraction = true,
                PendingTutorialKey = "Principle3Tutorial2"
            }
        };
    }

    // Tagebuch mit einer Seite, auf der Problem und Frage bereits eingetragen sind.
    private static Diary BuildTestDiary()
    {
        // Each call returns a new object, so cases never share a diary instance, while the fixed
        // Id means every upsert is sent for the same diary Id; the HostId matches the builders
        // except BuildCase3 and BuildCase10.
        return new Diary
        {
            Id = new Guid("d731cf68-c7b2-44e3-a615-43adc5fe28d3"),
            HostId = new Guid("73741c92-f895-491d-9595-ed1d7a135680"),
            Pages = new List<DiaryPage>
            {
                new DiaryPage
                {
                    // Fixed UTC timestamps keep the diary content identical between runs.
                    Problem = "Problem",
                    ProblemEnteredAt = new DateTime(2026, 7, 14, 10, 24, 21, 967, DateTimeKind.Utc),
                    Question = "Frage",
                    QuestionEnteredAt = new DateTime(2026, 7, 14, 10, 24, 25, 712, DateTimeKind.Utc)
                }
            }
        };
    }
}
