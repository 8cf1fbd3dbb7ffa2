/*
 * Draws gizmos showing live gamepad input. Black circles mark the left stick, right stick and
 * D-pad origins 130 units apart, and black vertical bars mark the two triggers one row above. Red
 * rays from each origin show the current value scaled to 70 units.
 */
using UnityEngine;
using UnityGameEngine.GamePad;

namespace CrusadersGame.TestScreen
{
    public class AnalogStickVisualizer : MonoBehaviour
    {
        private void OnDrawGizmos()
        {
            // Stops here outside play mode, before any GamepadManager input is read.
            if (!Application.isPlaying)
                return;


            Vector3 leftStickStart = transform.position;

            Vector3 rightStickStart = leftStickStart;
            rightStickStart.x += 130.0f;
            Vector3 dPadStart = rightStickStart;
            dPadStart.x += 130.0f;


            // The trigger row sits 130 units above the stick row, over the left and right stick
            // origins.
            Vector3 leftTriggerStart = leftStickStart + Vector3.up * 65.0f * 2;
            Vector3 rightTriggerStart = leftTriggerStart;
            rightTriggerStart.x += 130.0f;



            Gizmos.color = Color.black;

            Gizmos.DrawWireSphere(leftStickStart, 8.0f);
            Gizmos.DrawWireSphere(rightStickStart, 8.0f);
            Gizmos.DrawWireSphere(dPadStart, 8.0f);

            // Each trigger bar is 60 units tall, centred on its origin, reaching 30 above and 30
            // below.
            Gizmos.DrawLine(leftTriggerStart + Vector3.up * 60.0f / 2, leftTriggerStart - Vector3.up * 60.0f / 2);
            Gizmos.DrawLine(rightTriggerStart + Vector3.up * 60.0f / 2, rightTriggerStart - Vector3.up * 60.0f / 2);

            Gizmos.color = Color.red;

            Vector2 leftStick = GamepadManager.Instance.Input.LeftStick();
            Vector2 rightStick = GamepadManager.Instance.Input.RightStick();
            Vector2 dPad = GamepadManager.Instance.Input.DPad();

            // A stick at (0.5, -1) draws a ray to (35, -70) from its circle, while a trigger value
            // draws a horizontal ray of up to 70.
            Vector3 leftStickRay = new Vector3(leftStick.x, leftStick.y, 0.0f) * 70.0f;
            Vector3 rightStickRay = new Vector3(rightStick.x, rightStick.y, 0.0f) * 70.0f;
            Vector3 dPadRay = new Vector3(dPad.x, dPad.y, 0.0f) * 70.0f;

            float leftTrigger = GamepadManager.Instance.Input.LeftTrigger();
            float rightTrigger = GamepadManager.Instance.Input.RightTrigger();
            Vector3 leftTriggerRay = new Vector3(leftTrigger, 0.0f, 0.0f) * 70.0f;
            Vector3 rightTriggerRay = new Vector3(rightTrigger, 0.0f, 0.0f) * 70.0f;

            // Raised by 4 on z so the red rays sit apart from the black outlines.
            leftStickStart.z += 4;
            rightStickStart.z += 4;
            dPadStart.z += 4;
            leftTriggerStart.z += 4;
            rightTriggerStart.z += 4;

            Gizmos.DrawRay(leftStickStart, leftStickRay);
            Gizmos.DrawRay(rightStickStart, rightStickRay);
            Gizmos.DrawRay(dPadStart, dPadRay);

            Gizmos.DrawRay(leftTriggerStart, leftTriggerRay);
            Gizmos.DrawRay(rightTriggerStart, rightTriggerRay);
        }
    }
}
