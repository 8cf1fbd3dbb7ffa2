// Stand-in for the Reporter asset: the in-game log viewer, a component that shows nothing here.
using UnityEngine;

public class Reporter : MonoBehaviour
{
}
