// Stand-in for the game's types (not the game's code): the extraction points with their haul and
// goal, and the HUD's goal counter (a GoalUI on the counter text).
using UnityEngine;

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Complete }

    public State currentState = State.Active;
    public float haulGoal;
    public float haulCurrent;
}

public partial class GoalUI : MonoBehaviour
{
}
