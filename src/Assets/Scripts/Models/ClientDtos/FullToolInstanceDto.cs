/*
 * Snapshot of one tool instance's saved state: the host, the diary page, a long run of progress
 * flags, the status, the player position and nested content. The flags are independent bools that
 * each default to false, so any step can be marked finished without the others. Optional Guide and
 * Diary objects sit below, along with the collabs and VNAs, where each VNA is a FullRenrirenDto
 * carrying its HoloMap and analyses. List properties start empty, and Status starts as the string
 * "Active".
 */
using System;
using System.Collections.Generic;

[Serializable]
public class FullToolInstanceDto
{
    public Guid Id { get; set; }
    public Guid HostId { get; set; }
    public int CurrentDiaryPageIndex { get; set; }
    public bool IntroductionFinished { get; set; }
    public bool Introduction2Finished { get; set; }
    public bool ShootTutorialFinished { get; set; }
    public bool InputTutorialFinished { get; set; }
    public bool DesktopTutorialFinished { get; set; }
    public bool FirstRoomFinished { get; set; }
    public bool Principle1TutorialFinished { get; set; }
    public bool Principle1Tutorial2Finished { get; set; }
    public bool Principle1Tutorial3Finished { get; set; }
    public bool DiaryUnlocked { get; set; }
    public bool Principle2TutorialFinished { get; set; }
    public bool Principle2Tutorial2Finished { get; set; }
    public bool Principle2Tutorial3Finished { get; set; }
    public bool Principle3TutorialFinished { get; set; }
    public bool Principle3Tutorial2Finished { get; set; }
    public bool Principle3Tutorial3Finished { get; set; }
    public bool Principle3KeyPickedUp { get; set; }
    public bool Principle4TutorialFinished { get; set; }
    public bool PlantPickedUp { get; set; }
    public bool HoloMapTutorialFinished { get; set; }
    public bool EchangeAnalysisTutorialFinished { get; set; }
    public bool ImpactAnalysisTutorialFinished { get; set; }
    public bool TheoryRoomTutorialFinished { get; set; }
    public bool PJBLOverviewTutorialFinished { get; set; }

    /// <summary>
    /// Renriren tutorial steps, with 3_1 and 6_1 kept as separate flags between the numbered steps.
    /// </summary>
    public bool RenrirenTutorial1Finished { get; set; }
    public bool RenrirenTutorial2Finished { get; set; }
    public bool RenrirenTutorial3Finished { get; set; }
    public bool RenrirenTutorial3_1Finished { get; set; }
    public bool RenrirenTutorial4Finished { get; set; }
    public bool RenrirenTutorial5Finished { get; set; }
    public bool RenrirenTutorial6Finished { get; set; }
    public bool RenrirenTutorial6_1Finished { get; set; }
    public bool RenrirenTutorial7Finished { get; set; }
    public bool RenrirenTutorial8Finished { get; set; }
    public bool RenrirenTutorial9Finished { get; set; }
    public bool RenrirenTutorial10Finished { get; set; }

    /// <summary>
    /// One theory flag per principle, numbered 1 to 8.
    /// </summary>
    public bool Principle1TheoryFinished { get; set; }
    public bool Principle2TheoryFinished { get; set; }
    public bool Principle3TheoryFinished { get; set; }
    public bool Principle4TheoryFinished { get; set; }
    public bool Principle5TheoryFinished { get; set; }
    public bool Principle6TheoryFinished { get; set; }
    public bool Principle7TheoryFinished { get; set; }
    public bool Principle8TheoryFinished { get; set; }

    /// <summary>
    /// Canvas visibility for each principle from 1 to 8. Principle8Finished stands apart from the
    /// tutorial and theory flags above.
    /// </summary>
    public bool Principle1CanvasActive { get; set; }
    public bool Principle2CanvasActive { get; set; }
    public bool Principle3CanvasActive { get; set; }
    public bool Principle4CanvasActive { get; set; }
    public bool Principle5CanvasActive { get; set; }
    public bool Principle6CanvasActive { get; set; }
    public bool Principle7CanvasActive { get; set; }
    public bool Principle8CanvasActive { get; set; }
    public bool Principle8Finished { get; set; }

    /// <summary>
    /// Status is free text rather than an enum, so no set of allowed values is enforced here, and a
    /// new instance reads "Active".
    /// </summary>
    public string Status { get; set; } = "Active";
    public UnityVisualization PlayerPosition { get; set; }
    /// <summary>
    /// Tracks seen Renriren tutorials by string, independent of the RenrirenTutorialNFinished
    /// bools.
    /// </summary>
    public List<string> SeenRenrirenTutorials { get; set; } = new();
    public Guide? Guide { get; set; }
    public Diary? Diary { get; set; }
    public List<FullRenrirenDto> VNAs { get; set; } = new();
    public List<Collab> Collabs { get; set; } = new();
}
