/*
 * Closes the application through Application.Quit when Quit is invoked.
 */
using UnityEngine;

public class LeaveGameButton : MonoBehaviour
{
    public void Quit(){
        Application.Quit();
    }
}
