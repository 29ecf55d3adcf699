/*
 * Contract to query open state, change status, and read or set duration.
 */
namespace UITween
{
    public interface IAnimationPartProxy
    {
        bool IsObjectOpened();

        void ChangeStatus();

        void SetAnimationDuration(float duration);
        float GetAnimationDuration();
    }
}
