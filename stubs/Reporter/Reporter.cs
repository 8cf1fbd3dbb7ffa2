// Part of the stand-in for the Reporter asset: the in-game log viewer, here a plain script that shows nothing.
using UnityEngine;

public class Reporter : MonoBehaviour
{
}
