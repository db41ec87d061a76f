/*
 * Walks the user through a staged tutorial in the terminal, with one stage for each tutorial text,
 * and keeps progress in the guide manager as finished text keys. When the terminal opens,
 * EvaluateStage enters the stage for the first unfinished key. Each Enter method sets the stage
 * field first, sets the static drag flag, may switch the work view, starts its text and rebuilds
 * the checklist. Stages advance on checklist clicks, the guide manager's text-finished event, the
 * role-placement event and review-prompt close events, and each handler checks the current stage.
 * When an intro text was already seen, it is marked finished and EvaluateStage runs again, so one
 * call can chain through several stages.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Treibt das RENRIREN-Terminal-Tutorial:
///
/// 1. RENRIRENTutorial1: eigene Rolle platzieren.
/// 2. RENRIRENTutorial2 + Rollen-Checkliste.
/// 3. RENRIRENTutorial3 / RENRIRENTutorial3.1 + Flows-Checkliste.
/// 4. Wertaustauschanalyse öffnet automatisch.
/// 5. RENRIRENTutorial4 + Quellen-Checkliste.
/// 6. RENRIRENTutorial5 + Senken-Checkliste.
/// 7. RENRIRENTutorial6 + Reflexionsfrage.
/// 8. RENRIRENTutorial6_1 bis RENRIRENTutorial10: Wirkungs- und Innovationsanalyse.
/// </summary>
public class RENRIRENTutorialFlowController : MonoBehaviour
{
    /// <summary>
    /// Item keys for the checklist: the roles and flows keys fill the map checklist, the sources
    /// and sinks keys fill the exchange checklist.
    /// </summary>
    private const string AllRolesKey = "map_check_roles";
    private const string FlowsKey = "map_check_flows";
    private const string SourcesKey = "exchange_check_sources";
    private const string SinksKey = "exchange_check_sinks";

    /// <summary>
    /// EvaluateStage tests these keys in this order, and the first unfinished key picks the stage
    /// to enter.
    /// </summary>
    private const string Tutorial1 = "RENRIRENTutorial1";
    private const string Tutorial2 = "RENRIRENTutorial2";
    private const string Tutorial3 = "RENRIRENTutorial3";
    private const string Tutorial3_1 = "RENRIRENTutorial3.1";
    private const string Tutorial4 = "RENRIRENTutorial4";
    private const string Tutorial5 = "RENRIRENTutorial5";
    private const string Tutorial6 = "RENRIRENTutorial6";
    private const string Tutorial6_1 = "RENRIRENTutorial6_1";
    private const string Tutorial7 = "RENRIRENTutorial7";
    private const string Tutorial8 = "RENRIRENTutorial8";
    private const string Tutorial9 = "RENRIRENTutorial9";
    private const string Tutorial10 = "RENRIRENTutorial10";

    /// <summary>
    /// Set by Awake. Cleared by OnDestroy only while it still points to this component, so
    /// destroying a duplicate keeps the live instance.
    /// </summary>
    public static RENRIRENTutorialFlowController Instance { get; private set; }

    /// <summary>Frame der aktuell gezeigten Checkliste. null, solange keine Checkliste gezeigt wird.</summary>
    public RectTransform ChecklistRect
    {
        // Null whenever no checklist is shown, because RemoveChecklist clears the field after
        // closing it. The cast expects the checklist's transform to be a RectTransform.
        get { return checklist != null ? (RectTransform)checklist.transform : null; }
    }

    /// <summary>
    /// False, solange die erste Tutorial-Phase (eigene Rolle platzieren) läuft und noch keine
    /// weiteren Rollen gezogen werden sollen.
    /// </summary>
    public static bool CollabDragAllowed { get; private set; } = true;

    /// <summary>
    /// Stages in progression order. None means the terminal is closed or not yet evaluated.
    /// Transitions are explicit calls, so the numeric order of the members is never compared.
    /// </summary>
    private enum Stage
    {
        None,
        You,
        Collabs,
        Flows,
        Flows2,
        Sources,
        Sinks,
        Reflection,
        Tutorial6_1Intro,
        ImpactIntro,
        ImpactWork,
        InnovationIntro,
        InnovationWork,
        Tutorial9Intro,
        NewFlowCreationWork,
        InnovationWork2,
        Tutorial10Intro,
        Done
    }

    /// <summary>
    /// Every event handler compares this first, so an event that arrives during another stage, or
    /// while the terminal is closed (None), has no effect.
    /// </summary>
    private Stage stage = Stage.None;
    /// <summary>
    /// Created lazily by ShowChecklist and reused for later item updates. Null means nothing is
    /// shown.
    /// </summary>
    private RENRIRENTutorialChecklist checklist;

    /// <summary>
    /// AddComponent runs Awake at once, and Awake already sets Instance and subscribes the
    /// handlers. The assignment afterwards stores the same component.
    /// </summary>
    public static RENRIRENTutorialFlowController Ensure()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("RENRIRENTutorialFlowController");
            Instance = go.AddComponent<RENRIRENTutorialFlowController>();
        }
        return Instance;
    }

    private void Awake()
    {
        // A second copy destroys its own GameObject before it subscribes, so only one component
        // reacts to the static events.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // These are static events and hold the component independently of its lifetime, so
        // OnDestroy must remove exactly these five handlers.
        RENRIRENManager.YouPlacedOrRemoved += OnYouPlacedOrRemoved;
        RENRIRENViewController.ModeChanged += OnViewModeChanged;
        RENRIRENTutorialGuideManager.RenrirenTutorialFinished += OnTutorialTextFinished;
        ImpactFlowReviewPrompt.Closed += OnImpactReviewClosed;
        InnovationFlowReviewPrompt.Closed += OnInnovationReviewClosed;
    }

    private void OnDestroy()
    {
        RENRIRENManager.YouPlacedOrRemoved -= OnYouPlacedOrRemoved;
        RENRIRENViewController.ModeChanged -= OnViewModeChanged;
        RENRIRENTutorialGuideManager.RenrirenTutorialFinished -= OnTutorialTextFinished;
        ImpactFlowReviewPrompt.Closed -= OnImpactReviewClosed;
        InnovationFlowReviewPrompt.Closed -= OnInnovationReviewClosed;
        if (Instance == this) Instance = null;
        CollabDragAllowed = true; // kein blockierter Zustand hinterlassen
    }

    /// <summary>
    /// While the review prompt is open, completion is blocked, so closing it is the moment to check
    /// again. Outside ImpactWork the close is ignored.
    /// </summary>
    private void OnImpactReviewClosed()
    {
        if (stage != Stage.ImpactWork) return;
        if (CanCompleteImpactWorkStage())
            CompleteImpactWorkStage();
    }

    /// <summary>
    /// A close of the follow-up popup can only finish NewFlowCreationWork or InnovationWork2. Any
    /// other innovation close can finish InnovationWork (one complete flow is enough) or
    /// InnovationWork2 (all flows needed), or otherwise offers the follow-up for the closed flow.
    /// </summary>
    private void OnInnovationReviewClosed(System.Guid closedFlowId, IFlowQuestionSource closedSource)
    {
        // Nur das Schließen des NewFlowCreation-Pop-ups darf die NewFlowCreationWork-Phase beenden.
        if (closedSource == NewFlowCreationQuestionSource.Instance)
        {
            // InnovationWork2 also needs every follow-up answered, so closing a follow-up popup
            // can supply the last missing part of that stage.
            if (stage == Stage.NewFlowCreationWork && CanCompleteNewFlowCreationWorkStage())
                CompleteNewFlowCreationWorkStage();
            else if (stage == Stage.InnovationWork2 && CanCompleteInnovationWork2Stage())
                CompleteInnovationWork2Stage();
            return;
        }
        // The order matters: when no stage completes, for example in InnovationWork2 with one flow
        // still unanswered, the follow-up for the flow just closed opens next.
        if (stage == Stage.InnovationWork && CanCompleteInnovationWorkStage())
            CompleteInnovationWorkStage();
        else if (stage == Stage.InnovationWork2 && CanCompleteInnovationWork2Stage())
            CompleteInnovationWork2Stage();
        else
            TryAutoOpenNewFlowCreationFor(closedFlowId);
    }

    /// <summary>Öffnet das NewFlowCreation-Pop-up für einen Flow, an dem die Innovationsfrage
    /// bereits vollständig beantwortet ist, der Nachfolge-Teil aber noch aussteht.</summary>
    private void TryAutoOpenNewFlowCreationFor(System.Guid flowId)
    {
        // The follow-up opens only if the flow qualifies, so closing a popup for an unfinished or
        // already followed-up flow opens nothing.
        if (!NeedsNewFlowCreationFollowUp(flowId)) return;
        InnovationFlowPrompt.Show(flowId, null, NewFlowCreationQuestionSource.Instance);
    }

    /// <summary>
    /// True, wenn RENRIRENTutorial9 gesehen wurde, die Innovationsfrage dieses Flows vollständig
    /// beantwortet ist und der NewFlowCreation-Teil noch aussteht.
    /// </summary>
    public bool NeedsNewFlowCreationFollowUp(System.Guid flowId)
    {
        // An empty id never needs a follow-up.
        if (flowId == System.Guid.Empty) return false;
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        // Before Tutorial9 has been seen, no follow-up is requested at all, so earlier innovation
        // work never opens the NewFlowCreation popup.
        if (manager == null || !manager.IsTutorialSeen(Tutorial9)) return false;
        if (!InnovationQuestionData.Load().IsComplete(flowId)) return false;     // Innovationsfrage noch nicht beantwortet
        if (NewFlowCreationQuestionData.Load().IsComplete(flowId)) return false; // Nachfolge-Teil bereits vollständig beantwortet
        return true;
    }

    /// <summary>
    /// Holt beim Öffnen des Terminals ein noch ausstehendes NewFlowCreation-Pop-up für den
    /// ersten eigenen Flow nach, der es braucht.
    /// </summary>
    private void TryResumePendingNewFlowCreation()
    {
        if (stage == Stage.NewFlowCreationWork) return; // wird vom Normalfall aus gehandhabt
        // Skipped while an innovation popup is already open, so the resumed popup does not stack
        // on top of it.
        if (InnovationFlowPrompt.IsOpen || InnovationFlowReviewPrompt.IsOpen) return;

        // A missing manager, map or own role ends the method without opening anything.
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return;

        // Takes own outgoing flows that are not new, in map order. The first one needing a
        // follow-up is opened, and at most one popup opens per terminal open.
        Flow pending = flows.Where(f => f.FromRoleId == youRoleId && !f.IsNew)
            .FirstOrDefault(f => NeedsNewFlowCreationFollowUp(f.Id));
        if (pending == null) return;

        InnovationFlowPrompt.Show(pending.Id, null, NewFlowCreationQuestionSource.Instance);
    }

    /// <summary>Wirkungsanalyse vollständig und kein Prüffragen-Pop-up mehr offen.</summary>
    private bool CanCompleteImpactWorkStage()
    {
        // Both parts are needed: answers alone do not finish the stage while the review prompt is
        // still on screen.
        return IsImpactAnalysisComplete() && !ImpactFlowReviewPrompt.IsOpen;
    }

    /// <summary>Mindestens ein eigener Flow mit vollständig beantworteter Innovationsfrage und
    /// kein Innovations-Pop-up mehr offen.</summary>
    private bool CanCompleteInnovationWorkStage()
    {
        // One complete own flow is enough here. InnovationWork2 later requires all of them.
        return IsAnyInnovationFlowComplete() && !InnovationFlowReviewPrompt.IsOpen;
    }

    /// <summary>Innovationsanalyse selbst vollständig beantwortet UND alle Nachfolge-Teile
    /// (NewFlowCreation) vollständig beantwortet.</summary>
    private bool CanCompleteInnovationWork2Stage()
    {
        // This is the strictest check: every own non-new flow needs complete innovation answers
        // and a complete follow-up, and no prompt may be open.
        return IsInnovationAnalysisComplete() && AreAllNewFlowCreationFollowUpsComplete() && !InnovationFlowReviewPrompt.IsOpen;
    }

    /// <summary>Der NewFlowCreation-Teil des auslösenden Flows ist vollständig beantwortet.</summary>
    private bool CanCompleteNewFlowCreationWorkStage()
    {
        // The trigger flow is recomputed from the stored answers on each call: it is the first own
        // non-new flow in map order with complete innovation answers.
        Flow triggerFlow = GetTriggerInnovationFlow();
        if (triggerFlow == null) return true; // kein auslösender Flow vorhanden
        return NewFlowCreationQuestionData.Load().IsComplete(triggerFlow.Id)
            && !InnovationFlowReviewPrompt.IsOpen;
    }

    /// <summary>Lifecycle-Hooks für das Terminal.</summary>
    public void OnTerminalOpened()
    {
        // EvaluateStage runs first so the stage is set before the resume check. The resume check
        // skips NewFlowCreationWork because that stage opens its own popup.
        EvaluateStage();
        TryResumePendingNewFlowCreation();
    }

    public void OnTerminalClosed()
    {
        // The checklist is removed before the stage resets. With stage None, every event arriving
        // while the terminal is closed is ignored.
        RemoveChecklist();
        CollabDragAllowed = true; // frischer Zustand für das nächste Terminal-Öffnen
        stage = Stage.None;
    }

    /// <summary>
    /// Resumes from saved progress. The key tested for each work stage is the intro text that
    /// follows that stage. Example: Tutorial7 is finished but Tutorial8 is not, so ImpactWork is
    /// entered, and completing it enters InnovationIntro and shows Tutorial8. The stages
    /// InnovationIntro, Tutorial9Intro, InnovationWork2 and Tutorial10Intro are reached only
    /// through these completion chains.
    /// </summary>
    private void EvaluateStage()
    {
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        if (manager == null)
        {
            Debug.LogWarning("[RENRIRENTutorialFlow] Kein RENRIRENTutorialGuideManager in der Szene – Ablauf wird übersprungen.");
            return;
        }

        if (!manager.IsTutorialFinished(Tutorial1))
            EnterYouStage();
        else if (!manager.IsTutorialFinished(Tutorial2))
            EnterCollabsStage();
        else if (!manager.IsTutorialFinished(Tutorial3))
            EnterFlowsStage();
        else if (!manager.IsTutorialFinished(Tutorial3_1))
            EnterFlows2Stage();
        else if (!manager.IsTutorialFinished(Tutorial4))
            EnterSourcesStage();
        else if (!manager.IsTutorialFinished(Tutorial5))
            EnterSinksStage();
        else if (!manager.IsTutorialFinished(Tutorial6))
            EnterReflectionStage();
        else if (!manager.IsTutorialFinished(Tutorial6_1))
            EnterTutorial6_1IntroStage();
        else if (!manager.IsTutorialFinished(Tutorial7))
            EnterImpactIntroStage();
        else if (!manager.IsTutorialFinished(Tutorial8))
            EnterImpactWorkStage();
        else if (!manager.IsTutorialFinished(Tutorial9))
            EnterInnovationWorkStage();
        else if (!manager.IsTutorialFinished(Tutorial10))
            EnterNewFlowCreationWorkStage();
        else
            EnterDone();
    }

    /// <summary>
    /// The only stage that blocks dragging further roles, and it shows no checklist.
    /// </summary>
    private void EnterYouStage()
    {
        stage = Stage.You;
        CollabDragAllowed = false;
        RemoveChecklist();
        // The text starts before the immediate completion check. If the role already exists,
        // Tutorial2 starts at once, and StartText stops Tutorial1 first.
        StartText(Tutorial1);

        // Ist die eigene Rolle bereits platziert, gilt diese Phase sofort als erledigt.
        if (RENRIRENManager.Instance != null && RENRIRENManager.Instance.HasYouRole)
            CompleteYouStage();
    }

    /// <summary>
    /// Fires for both placement and removal. Only a placed own role completes the stage.
    /// </summary>
    private void OnYouPlacedOrRemoved()
    {
        if (stage != Stage.You) return;
        if (RENRIRENManager.Instance != null && RENRIRENManager.Instance.HasYouRole)
            CompleteYouStage();
    }

    private void CompleteYouStage()
    {
        // Without a guide manager the stage still advances in memory, but the progress is not
        // recorded.
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial1);
        EnterCollabsStage();
    }

    private void EnterCollabsStage()
    {
        stage = Stage.Collabs;
        CollabDragAllowed = true;
        StartText(Tutorial2);
        // In map view this shows the roles item unchecked, with CompleteCollabsStage as its click
        // action.
        RefreshChecklist();
    }

    private void EnterFlowsStage()
    {
        stage = Stage.Flows;
        CollabDragAllowed = true;
        StartText(Tutorial3);
        RefreshChecklist();
    }

    /// <summary>
    /// Reuses the flows checklist item, but RefreshChecklist connects it to CompleteFlows2Stage in
    /// this stage.
    /// </summary>
    private void EnterFlows2Stage()
    {
        stage = Stage.Flows2;
        CollabDragAllowed = true;
        StartText(Tutorial3_1);
        RefreshChecklist();
    }

    /// <summary>
    /// Flows2-Schritt abhaken: nur auf den expliziten Abhake-Klick der Checkliste.
    /// </summary>
    private void CompleteFlows2Stage()
    {
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial3_1);
        EnterSourcesStage();
    }

    private void EnterSourcesStage()
    {
        // The stage is set before the view switches, because the switch raises ModeChanged, and
        // that event rebuilds the checklist using the current stage.
        stage = Stage.Sources;
        CollabDragAllowed = true;
        ShowExchangeAnalysisView();
        StartText(Tutorial4);
        RefreshChecklist();
    }

    private void EnterSinksStage()
    {
        stage = Stage.Sinks;
        CollabDragAllowed = true;
        ShowExchangeAnalysisView();
        StartText(Tutorial5);
        RefreshChecklist();
    }

    private void EnterReflectionStage()
    {
        stage = Stage.Reflection;
        CollabDragAllowed = true;
        ShowExchangeAnalysisView();

        // Bereits gesehener Text gilt als erledigt.
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        // If the text was already seen, it is marked finished, and the new EvaluateStage call
        // moves on to Tutorial6_1Intro instead of showing the text again.
        if (manager != null && manager.IsTutorialSeen(Tutorial6))
        {
            manager.MarkTutorialFinished(Tutorial6);
            EvaluateStage();
            return;
        }

        StartText(Tutorial6);
        RefreshChecklist();
    }

    /// <summary>
    /// The view does not switch here, so in exchange view the checklist shows both sources and
    /// sinks as checked.
    /// </summary>
    private void EnterTutorial6_1IntroStage()
    {
        stage = Stage.Tutorial6_1Intro;
        CollabDragAllowed = true;
        RefreshChecklist();

        // Bereits gesehener Text gilt als erledigt.
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        if (manager != null && manager.IsTutorialSeen(Tutorial6_1))
        {
            manager.MarkTutorialFinished(Tutorial6_1);
            EvaluateStage();
            return;
        }

        StartText(Tutorial6_1);
    }

    private void EnterImpactIntroStage()
    {
        stage = Stage.ImpactIntro;
        CollabDragAllowed = true;
        // Switching to impact view makes RefreshChecklist remove the checklist.
        ShowImpactAnalysisView();
        RefreshChecklist();

        // Bereits gesehener Text gilt als erledigt.
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        if (manager != null && manager.IsTutorialSeen(Tutorial7))
        {
            manager.MarkTutorialFinished(Tutorial7);
            EvaluateStage();
            return;
        }

        StartText(Tutorial7);
    }

    private void EnterImpactWorkStage()
    {
        stage = Stage.ImpactWork;
        CollabDragAllowed = true;
        ShowImpactAnalysisView();
        RefreshChecklist();
        // Completes at once when nothing is left to answer, for example when no flow arrives at
        // the own role.
        if (CanCompleteImpactWorkStage()) CompleteImpactWorkStage();
    }

    /// <summary>
    /// Nothing is marked finished here. Progress is stored only when Tutorial8 finishes, so
    /// reopening the terminal returns to ImpactWork and checks again.
    /// </summary>
    private void CompleteImpactWorkStage()
    {
        EnterInnovationIntroStage();
    }

    /// <summary>
    /// Alle Flows, die bei der eigenen Rolle ankommen, haben vollständig beantwortete
    /// Wirkungsfragen.
    /// </summary>
    private bool IsImpactAnalysisComplete()
    {
        // A missing manager, map or own role counts as complete, so the stage cannot block on
        // missing data.
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return true;

        ImpactQuestionData questions = ImpactQuestionData.Load();
        // Only flows arriving at the own role count. Example: three incoming flows with two
        // complete gives false. No incoming flows gives true, because All holds on an empty
        // sequence.
        return flows.Where(f => f.ToRoleId == youRoleId).All(f => questions.IsComplete(f.Id));
    }

    private void EnterInnovationIntroStage()
    {
        stage = Stage.InnovationIntro;
        CollabDragAllowed = true;
        ShowInnovationAnalysisView();
        RefreshChecklist();

        // Bereits gesehener Text gilt als erledigt.
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        if (manager != null && manager.IsTutorialSeen(Tutorial8))
        {
            manager.MarkTutorialFinished(Tutorial8);
            EvaluateStage();
            return;
        }

        StartText(Tutorial8);
    }

    private void EnterInnovationWorkStage()
    {
        stage = Stage.InnovationWork;
        CollabDragAllowed = true;
        ShowInnovationAnalysisView();
        RefreshChecklist();
        // As with ImpactWork, the stage can complete at once if an own flow was already answered.
        if (CanCompleteInnovationWorkStage()) CompleteInnovationWorkStage();
    }

    private void CompleteInnovationWorkStage()
    {
        // Nothing is marked finished until the Tutorial9 text finishes.
        EnterTutorial9IntroStage();
    }

    /// <summary>
    /// Alle eigenen, nicht neu angelegten Flows haben vollständig beantwortete Innovationsfragen.
    /// </summary>
    private bool IsInnovationAnalysisComplete()
    {
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return true;

        InnovationQuestionData questions = InnovationQuestionData.Load();
        // Counts outgoing flows from the own role and excludes flows marked IsNew. An empty set
        // gives true.
        return flows.Where(f => f.FromRoleId == youRoleId && !f.IsNew).All(f => questions.IsComplete(f.Id));
    }

    /// <summary>
    /// Alle eigenen, nicht neu angelegten Flows haben einen vollständig beantworteten
    /// NewFlowCreation-Eintrag.
    /// </summary>
    private bool AreAllNewFlowCreationFollowUpsComplete()
    {
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return true;

        NewFlowCreationQuestionData questions = NewFlowCreationQuestionData.Load();
        // The same selection as the innovation check, applied to the follow-up answers.
        return flows.Where(f => f.FromRoleId == youRoleId && !f.IsNew).All(f => questions.IsComplete(f.Id));
    }

    /// <summary>Irgendeiner der eigenen, nicht neu angelegten Flows hat vollständig beantwortete
    /// Innovationsfragen (oder es gibt keinen solchen Flow).</summary>
    private bool IsAnyInnovationFlowComplete()
    {
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return true;

        var ownFlows = flows.Where(f => f.FromRoleId == youRoleId && !f.IsNew).ToList();
        // With no own non-new flows there is nothing to answer, so InnovationWork completes at
        // once.
        if (ownFlows.Count == 0) return true; // nichts zu prüfen

        InnovationQuestionData questions = InnovationQuestionData.Load();
        return ownFlows.Any(f => questions.IsComplete(f.Id));
    }

    /// <summary>Der erste eigene, nicht neu angelegte Flow mit vollständig beantworteten
    /// Innovationsfragen.</summary>
    private Flow GetTriggerInnovationFlow()
    {
        System.Guid youRoleId = RENRIRENManager.Instance?.YouRoleId ?? System.Guid.Empty;
        var flows = RENRIRENManager.Instance?.CurrentMap?.Flows;
        if (flows == null || youRoleId == System.Guid.Empty) return null;

        InnovationQuestionData questions = InnovationQuestionData.Load();
        // Returns null when no such flow exists. CanCompleteNewFlowCreationWorkStage and
        // EnterNewFlowCreationWorkStage then advance without waiting.
        return flows.Where(f => f.FromRoleId == youRoleId && !f.IsNew)
            .FirstOrDefault(f => questions.IsComplete(f.Id));
    }

    private void EnterTutorial9IntroStage()
    {
        stage = Stage.Tutorial9Intro;
        CollabDragAllowed = true;
        RefreshChecklist();

        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        // A seen Tutorial9 is marked finished, and EvaluateStage then enters NewFlowCreationWork,
        // because Tutorial10 is still unfinished.
        if (manager != null && manager.IsTutorialSeen(Tutorial9))
        {
            manager.MarkTutorialFinished(Tutorial9);
            EvaluateStage();
            return;
        }

        StartText(Tutorial9);
    }

    /// <summary>
    /// There are three outcomes: the trigger follow-up is already complete, or no trigger flow
    /// exists, and the stage advances in both cases; otherwise the follow-up popup opens for the
    /// trigger flow and OnInnovationReviewClosed waits for its close.
    /// </summary>
    private void EnterNewFlowCreationWorkStage()
    {
        stage = Stage.NewFlowCreationWork;
        CollabDragAllowed = true;
        ShowInnovationAnalysisView();
        RefreshChecklist();

        if (CanCompleteNewFlowCreationWorkStage()) { CompleteNewFlowCreationWorkStage(); return; }

        Flow triggerFlow = GetTriggerInnovationFlow();
        if (triggerFlow == null) { CompleteNewFlowCreationWorkStage(); return; } // kein Trigger-Flow gefunden — nicht auf ein Pop-up warten

        InnovationFlowPrompt.Show(triggerFlow.Id, null, NewFlowCreationQuestionSource.Instance);
    }

    private void CompleteNewFlowCreationWorkStage()
    {
        // Nothing is marked finished here. Tutorial10 records the progress later, so reopening the
        // terminal returns to NewFlowCreationWork.
        EnterInnovationWork2Stage();
    }

    private void EnterInnovationWork2Stage()
    {
        stage = Stage.InnovationWork2;
        CollabDragAllowed = true;
        ShowInnovationAnalysisView();
        RefreshChecklist();
        // Completes at once when every own flow and follow-up is already answered.
        if (CanCompleteInnovationWork2Stage()) CompleteInnovationWork2Stage();
    }

    private void CompleteInnovationWork2Stage()
    {
        EnterTutorial10IntroStage();
    }

    private void EnterTutorial10IntroStage()
    {
        stage = Stage.Tutorial10Intro;
        CollabDragAllowed = true;
        RefreshChecklist();

        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        // A seen Tutorial10 is marked finished, and EvaluateStage then reaches EnterDone.
        if (manager != null && manager.IsTutorialSeen(Tutorial10))
        {
            manager.MarkTutorialFinished(Tutorial10);
            EvaluateStage();
            return;
        }

        StartText(Tutorial10);
    }

    /// <summary>
    /// A branch runs only when both the stage and the key match. Texts Tutorial1 to Tutorial5 and
    /// Tutorial3_1 have no branch, because those stages advance through placement or checklist
    /// clicks.
    /// </summary>
    private void OnTutorialTextFinished(string key)
    {
        if (stage == Stage.Reflection && key == Tutorial6)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial6);
            // The prompt is prefilled with the saved answer, or empty if there is none. Submit
            // saves the answer and then re-evaluates, and cancel only re-evaluates. Tutorial6 is
            // already marked finished, so both continue with Tutorial6_1Intro.
            RENRIRENReflectionAnswerPrompt.Show(RENRIRENManager.Instance?.GetQuestionAnswer(RENRIRENManager.ReflectionQuestionId) ?? string.Empty, answer =>
            {
                RENRIRENManager.Instance?.SetQuestionAnswer(RENRIRENManager.ReflectionQuestionId, answer);
                EvaluateStage();
            }, () => EvaluateStage());
            return;
        }

        if (stage == Stage.Tutorial6_1Intro && key == Tutorial6_1)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial6_1);
            EnterImpactIntroStage();
            return;
        }

        if (stage == Stage.ImpactIntro && key == Tutorial7)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial7);
            EnterImpactWorkStage();
            return;
        }

        if (stage == Stage.InnovationIntro && key == Tutorial8)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial8);
            EnterInnovationWorkStage();
            return;
        }

        if (stage == Stage.Tutorial9Intro && key == Tutorial9)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial9);
            EnterNewFlowCreationWorkStage(); // Neuanlegen abwarten, dann folgt die Innovationsanalyse
            return;
        }

        if (stage == Stage.Tutorial10Intro && key == Tutorial10)
        {
            RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial10);
            EnterDone();
            return;
        }
    }

    private void EnterDone()
    {
        // In map view the checklist still shows, with both items checked, and in exchange view
        // both exchange items are checked.
        stage = Stage.Done;
        CollabDragAllowed = true;
        RefreshChecklist();
    }

    /// <summary>Schaltet den RENRIREN-Arbeitsbildschirm zur Wertaustauschanalyse um.</summary>
    private void ShowExchangeAnalysisView()
    {
        // Returns early when the view is already in this mode, so no extra switch or
        // ModeChanged-driven rebuild happens.
        if (RENRIRENViewController.Mode == RENRIRENViewMode.ExchangeAnalysis) return;

        if (RENRIRENViewController.Instance != null)
        {
            RENRIRENViewController.Instance.ShowExchangeAnalysis();
        }
        else
        {
            Debug.LogWarning("[RENRIRENTutorialFlow] Kein RENRIRENViewController – es kann nicht automatisch zur Wertaustauschanalyse umgeschaltet werden.");
        }
    }

    /// <summary>Schaltet den RENRIREN-Arbeitsbildschirm zur Wirkungsanalyse um.</summary>
    private void ShowImpactAnalysisView()
    {
        if (RENRIRENViewController.Mode == RENRIRENViewMode.ImpactAnalysis) return;

        if (RENRIRENViewController.Instance != null)
        {
            RENRIRENViewController.Instance.ShowImpactAnalysis();
        }
        else
        {
            Debug.LogWarning("[RENRIRENTutorialFlow] Kein RENRIRENViewController – es kann nicht automatisch zur Wirkungsanalyse umgeschaltet werden.");
        }
    }

    /// <summary>Schaltet den RENRIREN-Arbeitsbildschirm zur Innovationsanalyse um.</summary>
    private void ShowInnovationAnalysisView()
    {
        if (RENRIRENViewController.Mode == RENRIRENViewMode.InnovationAnalysis) return;

        if (RENRIRENViewController.Instance != null)
        {
            RENRIRENViewController.Instance.ShowInnovationAnalysis();
        }
        else
        {
            Debug.LogWarning("[RENRIRENTutorialFlow] Kein RENRIRENViewController – es kann nicht automatisch zur Innovationsanalyse umgeschaltet werden.");
        }
    }

    /// <summary>Baut die Checkliste bei jedem Moduswechsel passend neu auf.</summary>
    private void OnViewModeChanged(RENRIRENViewMode _) => RefreshChecklist();

    /// <summary>
    /// Zeigt je nach Ansicht die Rollen-/Flows-Checkliste oder die Wertaustausch-Checkliste;
    /// in Wirkungs- und Innovationsanalyse wird keine Checkliste gezeigt.
    /// </summary>
    private void RefreshChecklist()
    {
        // None and You never show a checklist, whatever the view.
        if (stage == Stage.None || stage == Stage.You)
        { RemoveChecklist(); return; }

        if (RENRIRENViewController.Mode == RENRIRENViewMode.ExchangeAnalysis)
        { RefreshExchangeChecklist(); return; }

        // Impact and innovation views show no checklist in any stage.
        if (RENRIRENViewController.Mode == RENRIRENViewMode.ImpactAnalysis || RENRIRENViewController.Mode == RENRIRENViewMode.InnovationAnalysis)
        { RemoveChecklist(); return; }

        List<RENRIRENTutorialChecklist.Item> items = new List<RENRIRENTutorialChecklist.Item>();
        // The roles item is checked once the stage is past Collabs. Example: in Flows, roles is
        // checked and flows is unchecked, wired to CompleteFlowsStage; in Flows2 flows is still
        // unchecked but wired to CompleteFlows2Stage; in Sources both are checked.
        items.Add(new RENRIRENTutorialChecklist.Item(AllRolesKey, stage != Stage.Collabs, CompleteCollabsStage));

        if (stage != Stage.Collabs)
        {
            bool flowsChecked = stage != Stage.Flows && stage != Stage.Flows2;
            System.Action onFlowsChecked = stage == Stage.Flows2 ? CompleteFlows2Stage : CompleteFlowsStage;
            items.Add(new RENRIRENTutorialChecklist.Item(FlowsKey, flowsChecked, onFlowsChecked));
        }

        ShowChecklist(items);
    }

    /// <summary>
    /// Wertaustausch-Checkliste (Quellen, dann Senken).
    /// </summary>
    private void RefreshExchangeChecklist()
    {
        // During the map stages the exchange view shows nothing, so the sources item cannot be
        // checked early.
        if (stage == Stage.Collabs || stage == Stage.Flows || stage == Stage.Flows2) { RemoveChecklist(); return; }

        List<RENRIRENTutorialChecklist.Item> items = new List<RENRIRENTutorialChecklist.Item>();

        // The sources item is checked once the stage is past Sources. The sinks item appears only
        // after that and is checked once past Sinks.
        items.Add(new RENRIRENTutorialChecklist.Item(SourcesKey, stage != Stage.Sources, CompleteSourcesStage));

        if (stage != Stage.Sources)
            items.Add(new RENRIRENTutorialChecklist.Item(SinksKey, stage != Stage.Sinks, CompleteSinksStage));

        ShowChecklist(items);
    }

    // Alle manuell abgehakten Schritte markieren das zugehörige RENRIREN-Tutorial als erledigt und
    // rücken direkt zur nächsten Stage vor.
    private void CompleteCollabsStage()
    {
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial2);
        EnterFlowsStage();
    }

    private void CompleteFlowsStage()
    {
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial3);
        EnterFlows2Stage();
    }

    private void CompleteSourcesStage()
    {
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial4);
        EnterSinksStage();
    }

    private void CompleteSinksStage()
    {
        RENRIRENTutorialGuideManager.Instance?.MarkTutorialFinished(Tutorial5);
        EnterReflectionStage();
    }

    /// <summary>
    /// Stops the running text first, so only the new stage's text is active.
    /// </summary>
    private void StartText(string key)
    {
        RENRIRENTutorialGuideManager manager = RENRIRENTutorialGuideManager.Instance;
        if (manager == null) return;

        manager.StopActiveTutorial();
        manager.TryStartTutorial(key);
    }

    private void ShowChecklist(IList<RENRIRENTutorialChecklist.Item> items)
    {
        // Created once under the map viewport and reused afterwards. If no viewport exists,
        // nothing is shown and the field stays null, so the next refresh tries again.
        if (checklist == null)
        {
            MapController mapController = MapController.Instance;
            RectTransform parent = mapController != null ? mapController.Viewport : null;
            if (parent == null)
            {
                Debug.LogWarning("[RENRIRENTutorialFlow] Kein MapController/Viewport gefunden – Checkliste kann nicht angezeigt werden.");
                return;
            }

            checklist = RENRIRENTutorialChecklist.Create(parent);
        }

        checklist.SetItems(items);
    }

    /// <summary>
    /// Clearing the field after Close makes ChecklistRect return null and makes ShowChecklist
    /// create a new checklist next time.
    /// </summary>
    private void RemoveChecklist()
    {
        if (checklist != null)
        {
            checklist.Close();
            checklist = null;
        }
    }
}
