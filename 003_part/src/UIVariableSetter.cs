/*
 * Lets button presses nudge the simulation's gravity constant, time step and render scale by fixed
 * steps. It shows the current values and the frame rate on a panel, which appears only while this
 * object's z rotation lies inside a range.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIVariableSetter : MonoBehaviour {

    private NBodyVR nbody;

    public float dGravityConstant = 0.001f;
    public float dDeltaT = 5f;
    public float dScale = 0.001f;

    [Space]
    public Vector2 showRange = new Vector2(130, 240);

    [Space]
    public Text gravityText;
    public Text deltaTText;
    public Text scaleText;

    public GameObject ui;

    public Text fpsText;

    public void Start() {
        nbody = (NBodyVR)FindObjectOfType(typeof(NBodyVR));
        UpdateTexts();
    }


    private void Update(){
        // The panel shows only when the z Euler angle is strictly between showRange.x and
        // showRange.y, which is 130 to 240 degrees by default.
        ui.SetActive(showRange.x < transform.eulerAngles.z && transform.eulerAngles.z < showRange.y);
        fpsText.text = "FPS: " + Mathf.Round(1/Time.deltaTime);
    }

    /// <summary>
    /// The action is a setting name ending in + or -, matched ignoring case. For example, "DeltaT-"
    /// lowers deltaT by 5. An unknown name changes nothing but still raises the flag and refreshes
    /// the texts.
    /// </summary>
    public void SetParameter(string action) {
        int mult = 1;
        if (action[action.Length - 1] == '-') mult = -1;

        switch (action.TrimEnd('+').TrimEnd('-').ToLower()) {
            case "gravityconstant":
                nbody.simulationSettings.gravityConstant += mult * dGravityConstant;
                break;


            case "deltat":
                nbody.simulationSettings.deltaT += mult * dDeltaT;
                break;

            case "scale":
                nbody.renderingSettings.scale += mult * dScale;
                break;

        }
        nbody.changed = true;
        UpdateTexts();
    }
    void UpdateTexts() {
        gravityText.text = "" + nbody.simulationSettings.gravityConstant;
        deltaTText.text = "" + nbody.simulationSettings.deltaT;
        scaleText.text = "" + nbody.renderingSettings.scale;
    }
}
