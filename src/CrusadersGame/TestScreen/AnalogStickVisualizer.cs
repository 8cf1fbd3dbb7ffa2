using UnityEngine;
using UnityGameEngine.GamePad;

namespace CrusadersGame.TestScreen
{
    /// <summary>
    /// Draws live gamepad input as gizmos. Left stick, right stick and D-pad rays start at three
    /// circles spaced 130 apart. Trigger rays start 130 units higher. A full deflection of 1 draws
    /// a 70-unit ray.
    /// </summary>
    public class AnalogStickVisualizer : MonoBehaviour
    {
        private void OnDrawGizmos()
        {
            // Outside play mode there is no gamepad input to read.
            if (!Application.isPlaying)
                return;


            Vector3 start = transform.position;

            Vector3 start2 = start;
            start2.x += 130.0f;
            Vector3 start3 = start2;
            start3.x += 130.0f;


            Vector3 start4 = start + Vector3.up * 65.0f * 2;
            Vector3 start5 = start4;
            start5.x += 130.0f;



            Gizmos.color = Color.black;

            Gizmos.DrawWireSphere(start, 8.0f);
            Gizmos.DrawWireSphere(start2, 8.0f);
            Gizmos.DrawWireSphere(start3, 8.0f);

            // A 60-unit vertical tick marks where each trigger ray starts.
            Gizmos.DrawLine(start4 + Vector3.up * 60.0f / 2, start4 - Vector3.up * 60.0f / 2);
            Gizmos.DrawLine(start5 + Vector3.up * 60.0f / 2, start5 - Vector3.up * 60.0f / 2);

            Gizmos.color = Color.red;

            Vector2 axis1 = GamepadManager.Instance.Input.LeftStick();
            Vector2 axis2 = GamepadManager.Instance.Input.RightStick();
            Vector2 axis3 = GamepadManager.Instance.Input.DPad();

            Vector3 vector1 = new Vector3(axis1.x, axis1.y, 0.0f) * 70.0f;
            Vector3 vector2 = new Vector3(axis2.x, axis2.y, 0.0f) * 70.0f;
            Vector3 vector3 = new Vector3(axis3.x, axis3.y, 0.0f) * 70.0f;

            float trigger1 = GamepadManager.Instance.Input.LeftTrigger();
            float trigger2 = GamepadManager.Instance.Input.RightTrigger();
            Vector3 vector4 = new Vector3(trigger1, 0.0f, 0.0f) * 70.0f;
            Vector3 vector5 = new Vector3(trigger2, 0.0f, 0.0f) * 70.0f;

            start.z += 4;
            start2.z += 4;
            start3.z += 4;
            start4.z += 4;
            start5.z += 4;

            Gizmos.DrawRay(start, vector1);
            Gizmos.DrawRay(start2, vector2);
            Gizmos.DrawRay(start3, vector3);

            Gizmos.DrawRay(start4, vector4);
            Gizmos.DrawRay(start5, vector5);
        }
    }
}
