/*
 * Shows a name-entry canvas for a Pinboard, and on save confirms that board's hanging and returns
 * the cursor to locked mode; Open must run first so activeBoard is set.
 */
using UnityEngine;
using TMPro;
using DrawingSystem;

public class NameDialogManager : MonoBehaviour
{
    public TMP_InputField nameInput;
    public Canvas nameCanvas;
    private Pinboard activeBoard;

    public void Open(Pinboard board)
    {
        activeBoard = board;

        nameCanvas.enabled = true;
        nameInput.text = "";
        nameInput.ActivateInputField();
    }

    public void OnSaveButtonClicked()
    {
        activeBoard.ConfirmHang();

        nameCanvas.enabled = false;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
