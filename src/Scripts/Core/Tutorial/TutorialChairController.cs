/*
 * Lets the player sit in a chair and steer a chair-mounted camera. SitDown stores the chair's
 * heading, hides and parks the player object, and switches to the chair camera. LateUpdate then
 * turns the chair with the mouse while isOccupied is set and the sit cooldown has passed, and E
 * opens the desktop UI. Calling ToggleDesktopUI(false) runs StandUp, which brings the player back
 * in front of the chair, reports the desktop tutorial as finished and may activate a follow-up
 * object.
 */
using UnityEngine;

public class TutorialChairController : MonoBehaviour
{
	[Header("Referenzen")]
	[SerializeField] private Camera chairCamera;
	[SerializeField] private GameObject playerObj;
	[SerializeField] public Transform chairBase;
	[SerializeField] private MonoBehaviour movementScript; 

	[Header("Desktop")]
	[SerializeField] private GameObject desktopUI;

	[Header("Aufstehen")]
	[Tooltip("Abstand, in dem der Spieler beim Aufstehen VOR dem Sessel platziert wird (in Blickrichtung des Sessels).")]
	[SerializeField] private float standUpDistance = 1.2f;
	[SerializeField] private GameObject triggerOnStandUp; 

	[Header("Steuerung")]
	[SerializeField] private float sensitivity = 2.0f;
	[SerializeField] private float verticalClamp = 60f;
	[SerializeField] private float sitCooldown = 0.5f;

	public bool isOccupied = false;
	private float sitTimestamp = 0f;

	private float xRotation = 0f;
	private float yRotation = 0f;

	private void LateUpdate()
	{
		if (!isOccupied) return;
		// sitTimestamp is set to the sit time plus sitCooldown, so with the default 0.5 input is
		// ignored for half a second after sitting.
		if (Time.time < sitTimestamp) return;
		// While the desktop is open, looking around and the E key are both paused.
		if (desktopUI != null && desktopUI.activeSelf) return;

		float s = sensitivity * GameSettings.LookSpeed;
		float mouseX = Input.GetAxis("Mouse X") * s;
		float mouseY = Input.GetAxis("Mouse Y") * s;

		yRotation += mouseX;
		xRotation -= mouseY;
		// Pitch accumulates but stays within ±verticalClamp, ±60 degrees by default.
		xRotation = Mathf.Clamp(xRotation, -verticalClamp, verticalClamp);

		// Yaw turns the whole chair base while pitch tilts only the camera.
		chairBase.localRotation = Quaternion.Euler(0f, yRotation, 0f);
		chairCamera.transform.localRotation = Quaternion.Euler(xRotation, 0f, 0f);

		// E only opens the desktop; standing up happens when the desktop is closed.
		if (Input.GetKeyDown(KeyCode.E)) ToggleDesktopUI(true);
	}

	public void SitDown()
	{
		if (isOccupied) return;

		isOccupied = true;
		sitTimestamp = Time.time + sitCooldown;

		Vector3 originalEuler = chairBase.localEulerAngles;
		// localEulerAngles.y lies in 0..360, so it is mapped to -180..180 to let yaw continue from
		// the chair's current heading, for example 270 becomes -90.
		yRotation = originalEuler.y > 180 ? originalEuler.y - 360 : originalEuler.y;
		xRotation = 0f;

		if (desktopUI != null) desktopUI.SetActive(false);

		CharacterController cc = playerObj.GetComponent<CharacterController>();
		// An enabled CharacterController can override direct position changes, so it is switched
		// off before the player is moved.
		if (cc != null) cc.enabled = false;

		playerObj.transform.position = transform.position;
		playerObj.SetActive(false);

		chairCamera.gameObject.SetActive(true);
		chairCamera.enabled = true;

		Cursor.lockState = CursorLockMode.Locked;
		Cursor.visible = false;
	}

	public void ToggleDesktopUI(bool state)
	{
		if (desktopUI == null) return;
		desktopUI.SetActive(state);

		Cursor.lockState = state ? CursorLockMode.None : CursorLockMode.Locked;
		Cursor.visible = state;

		if (movementScript != null) movementScript.enabled = !state;

		// Closing the desktop always ends the sitting session too.
		if (!state) StandUp();
	}

	public void StandUp()
	{
		isOccupied = false;
		chairCamera.enabled = false;
		chairCamera.gameObject.SetActive(false);

		if (desktopUI != null) desktopUI.SetActive(false);

		playerObj.SetActive(true);
		// The player's own camera is re-enabled because the chair camera was just turned off.
		Camera pCam = playerObj.GetComponentInChildren<Camera>();
		if (pCam != null) pCam.enabled = true;

		if (movementScript != null) movementScript.enabled = true;

		RepositionPlayerInFrontOfChair();

		Cursor.lockState = CursorLockMode.Locked;
		Cursor.visible = false;

		if (triggerOnStandUp != null) triggerOnStandUp.SetActive(true);

		TutorialManager.Instance.FinishCurrentTutorialExternCall("", "DesktopTutorial");

		if (WorldObjectManager.Instance != null)
			WorldObjectManager.Instance.TriggerObject("Desktop", false);
	}

	private void RepositionPlayerInFrontOfChair()
	{
		if (playerObj == null) return;

		// Falls back to this object's transform when chairBase is unassigned.
		Transform basis = chairBase != null ? chairBase : transform;

		Vector3 forward = basis.forward;
		forward.y = 0f;
		// If the base points almost straight up or down, the flattened vector is near zero, so
		// this object's forward is used instead.
		if (forward.sqrMagnitude < 0.0001f) forward = transform.forward;
		forward.Normalize();

		Vector3 standPos = basis.position + forward * standUpDistance;
		// Keeps the player's current height, which SitDown set to the chair's position.
		standPos.y = playerObj.transform.position.y;

		CharacterController cc = playerObj.GetComponent<CharacterController>();
		if (cc != null) cc.enabled = false;

		playerObj.transform.SetPositionAndRotation(standPos, Quaternion.LookRotation(forward));

		if (cc != null) cc.enabled = true;
	}
}
