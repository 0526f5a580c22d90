using UnityEngine;

public class WindowScaleManager : MonoBehaviour
{

    public int windowSize_x = 554; //Set this to same value as on canvasscaler. (This window is not scalable)
    public int windowSize_y = 600; //Set this to same value as on canvasscaler.

    void SetDefaultRes()
    {
        // Always opens windowed, never fullscreen, at the fixed size.
        Screen.SetResolution(windowSize_x, windowSize_y, false);
    }

    void Awake()
    {
        SetDefaultRes();
    }
}
