/*
 * Waits for the first collision with a tagged object or with objectToDeactivate2, then runs a
 * delayed success routine. After delayBeforeAction seconds, the routine reports the shoot tutorial
 * as finished and hides two objects. It then starts a moving guide along nextWaypoints with
 * nextTutorialKey, shows the next object and disables this component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class TutorialCollisionHandler : MonoBehaviour
{
	[SerializeField] private string nextTutorialKey;

	[Header("Settings")]
	[SerializeField] private string targetTag = "TutorialTarget";
	[SerializeField] private float delayBeforeAction = 2f;

	[Header("Wegpunkte für die nächste Station")]
	[Tooltip("Die Liste der Wegpunkte zum NÄCHSTEN Ziel, die das dynamische Tier ablaufen soll.")]
	[SerializeField] private List<Transform> nextWaypoints;

	[Header("Objects to Toggle")]
	[SerializeField] private GameObject objectToDeactivate1;
	[SerializeField] private GameObject objectToDeactivate2;
	[SerializeField] private GameObject objectToActivateNext;

	private TutorialManager tutorialManager;
	/// <summary>
	/// One-shot latch, so the success routine starts at most once.
	/// </summary>
	private bool hasCollided = false;

	void Start()
	{
		tutorialManager = TutorialManager.Instance;
		// Kept hidden until the success routine shows it.
		if (objectToActivateNext != null) objectToActivateNext.SetActive(false);
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (hasCollided) return;

		bool isTargetTag = collision.gameObject.CompareTag(targetTag);
		bool isSpecificObject = objectToDeactivate2 != null && collision.gameObject == objectToDeactivate2;

		if (isTargetTag || isSpecificObject)
		{
			// Set before starting the coroutine so collisions during the delay do not start a
			// second routine.
			hasCollided = true;
			Debug.Log($"<color=green>[TutorialCollision]</color> Treffer auf {gameObject.name}! Guide wird in {delayBeforeAction}s gestartet.");
			StartCoroutine(DelayedSuccessRoutine());
		}
	}

	private IEnumerator DelayedSuccessRoutine()
	{

		// Default delay is 2 seconds.
		yield return new WaitForSeconds(delayBeforeAction);

		if (tutorialManager != null)
		{
			tutorialManager.FinishCurrentTutorialExternCall("", "ShootTutorial");
		}
		if (objectToDeactivate1) objectToDeactivate1.SetActive(false);
		if (objectToDeactivate2) objectToDeactivate2.SetActive(false);

		// Starte den Animal-Guide
		if (GuideManager.Instance != null)
		{
			GuideManager.Instance.StartGuide(GuideType.MovingGuide, nextWaypoints, nextTutorialKey);
		}

		if (objectToActivateNext != null) objectToActivateNext.SetActive(true);

		// hasCollided already blocks any repeat, and disabling the component ends its role in the
		// tutorial.
		this.enabled = false;
	}
}
