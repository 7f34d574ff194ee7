/*
 * Base for panels whose header can briefly show a message in place of its usual text. Flash stores
 * the message with an expiry time and redraws. Tick, when called regularly, clears the message
 * once it expires and redraws again. Subclasses call Title in Refresh to choose between the
 * message and their idle text.
 */
using TMPro;
using UnityEngine;

namespace BetterSandbox
{
    internal abstract class FlashPanel
    {
        protected ButtonColumn column;
        protected TextMeshProUGUI header;
        private string flash;
        private float flashUntil;

        public abstract void Refresh();

        public bool Alive => column != null && column.Alive;

        public virtual void Show(bool show)
        {
            column?.Show(show);
        }

        public void Flash(string message, float seconds = 1.6f)
        {
            if (string.IsNullOrEmpty(message)) return;
            flash = message;
            flashUntil = Time.unscaledTime + seconds;

            // Show it now, rather than waiting for the parent panel's next change detection.
            Refresh();
        }

        public void Tick()
        {
            if (flash != null && Time.unscaledTime >= flashUntil)
            {
                flash = null;
                Refresh();
            }
        }

        protected string Title(string idle)
        {
            return flash ?? idle;
        }
    }
}
