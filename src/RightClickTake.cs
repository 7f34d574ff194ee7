/*
 * Passes a right-click on this object to the sandbox controller by the object's name, and ignores
 * other buttons.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace BetterSandbox
{
    internal class RightClickTake : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Right) return;
            SandboxController.Instance?.TakeFromMenu(gameObject.name);
        }
    }
}
