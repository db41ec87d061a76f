/*
 * Per-host save state of one tool instance. It holds a diary link with a current page, the ids of
 * its RENRIREN records, many progress flags for tutorials, theories and principle canvases, the
 * player's and guide's placement data, and a list of collabs. Every flag starts false, and the id
 * list, collab list, guide and placement objects are created up front. The Position, Scale and
 * Rotation fields inside each UnityVisualization still start null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ToolInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();

    // Der Host des Tools
    public Guid HostId { get; set; }

    /// <summary>
    /// New instances start with the status string "Active".
    /// </summary>
    public string Status { get; set; } = "Active";

    // Diary
    public Guid? DiaryId { get; set; }
    /// <summary>
    /// Starts at 0, and nothing in this class checks it against the diary's page count.
    /// </summary>
    public int CurrentDiaryPageIndex { get; set; } = 0;

    // VNAs
    public List<Guid> RENRIRENIds { get; set; } = new();

    // Tutorials
    public bool IntroductionFinished { get; set; } = false;
    public bool Introduction2Finished { get; set; } = false;
    public bool ShootTutorialFinished { get; set; } = false;
    public bool InputTutorialFinished { get; set; } = false;
    public bool DesktopTutorialFinished { get; set; } = false;
    public bool FirstRoomFinished { get; set; } = false;
    public bool Principle1TutorialFinished { get; set; } = false;
    public bool Principle1Tutorial2Finished { get; set; } = false;
    public bool Principle1Tutorial3Finished { get; set; } = false;
    public bool DiaryUnlocked { get; set; } = false;
    public bool Principle2TutorialFinished { get; set; } = false;
    public bool Principle2Tutorial2Finished { get; set; } = false;
    public bool Principle2Tutorial3Finished { get; set; } = false;
    public bool Principle3TutorialFinished { get; set; } = false;
    public bool Principle3Tutorial2Finished { get; set; } = false;
    public bool Principle3Tutorial3Finished { get; set; } = false;
    public bool Principle3KeyPickedUp { get; set; } = false;
    public bool Principle4TutorialFinished { get; set; } = false;
    public bool PlantPickedUp { get; set; } = false;

    public bool HoloMapTutorialFinished { get; set; } = false;
    public bool EchangeAnalysisTutorialFinished { get; set; } = false;
    public bool ImpactAnalysisTutorialFinished { get; set; } = false;
    public bool TheoryRoomTutorialFinished { get; set; } = false;
    public bool PJBLOverviewTutorialFinished { get; set; } = false;

    // RENRIREN Tutorials
    public bool RenrirenTutorial1Finished { get; set; } = false;
    public bool RenrirenTutorial2Finished { get; set; } = false;
    public bool RenrirenTutorial3Finished { get; set; } = false;
    public bool RenrirenTutorial3_1Finished { get; set; } = false;
    public bool RenrirenTutorial4Finished { get; set; } = false;
    public bool RenrirenTutorial5Finished { get; set; } = false;
    public bool RenrirenTutorial6Finished { get; set; } = false;
    public bool RenrirenTutorial6_1Finished { get; set; } = false;
    public bool RenrirenTutorial7Finished { get; set; } = false;
    public bool RenrirenTutorial8Finished { get; set; } = false;
    public bool RenrirenTutorial9Finished { get; set; } = false;
    public bool RenrirenTutorial10Finished { get; set; } = false;

    // Principle Theories
    public bool Principle1TheoryFinished { get; set; } = false; 
    public bool Principle2TheoryFinished { get; set; } = false; 
    public bool Principle3TheoryFinished { get; set; } = false; 
    public bool Principle4TheoryFinished { get; set; } = false; 
    public bool Principle5TheoryFinished { get; set; } = false; 
    public bool Principle6TheoryFinished { get; set; } = false; 
    public bool Principle7TheoryFinished { get; set; } = false; 
    public bool Principle8TheoryFinished { get; set; } = false;

    // Canvas Active
    public bool Principle1CanvasActive { get; set; } = false;
    public bool Principle2CanvasActive { get; set; } = false;
    public bool Principle3CanvasActive { get; set; } = false;
    public bool Principle4CanvasActive { get; set; } = false;
    public bool Principle5CanvasActive { get; set; } = false;
    public bool Principle6CanvasActive { get; set; } = false;
    public bool Principle7CanvasActive { get; set; } = false;
    public bool Principle8CanvasActive { get; set; } = false;
    /// <summary>
    /// This flag is separate from the canvas flags around it and also starts false.
    /// </summary>
    public bool Principle8Finished { get; set; } = false;

    // Player

    public UnityVisualization PlayerPosition { get; set; } = new UnityVisualization();


    // Guide

    public Guide Guide { get; set; } = new Guide();


    // Collabs
    public List<Collab> Collabs { get; set; } = new List<Collab>();
}

/// <summary>
/// Data model for a collab with a name and a material name; Role.CollabId refers to its Id.
/// </summary>
[Serializable]
public class Collab
{
    /// <summary>
    /// Each new Collab gets a fresh Guid unless deserialization or the caller overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string MaterialName { get; set; }
}

/// <summary>
/// Data model for the guide: its kind, whether it is waiting for the player, its placement, and a
/// pending tutorial key.
/// </summary>
[Serializable]
public class Guide
{
    public GuideEnum Type { get; set; }


    /// <summary>
    /// If true, the guide is waiting for player interaction during a tutorial.
    /// </summary>
    public bool IsWaitingForInteraction { get; set; } = false;

    /// <summary>
    /// The nested Position, Scale and Rotation start null, because UnityVisualization does not
    /// initialize them.
    /// </summary>
    public UnityVisualization GuidePosition { get; set; } = new UnityVisualization();

    /// <summary>
    /// The default is an empty string, not null.
    /// </summary>
    public string PendingTutorialKey { get; set; } = "";
}
