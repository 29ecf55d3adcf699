namespace UITween
{
    public interface IAniamtionPartProxy
    {
        bool IsObjectOpened();

        /// <summary>
        /// Toggles between opened and closed, so the resulting state depends on IsObjectOpened
        /// beforehand.
        /// </summary>
        void ChangeStatus();

        void SetAniamtioDuration(float duration);
        float GetAnimationDuration();
    }
}
