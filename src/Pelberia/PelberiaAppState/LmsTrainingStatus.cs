/*
 * Whether the user is outside the LMS or in a training.
 */
namespace Pelberia.PelberiaAppState
{
    public enum LmsTrainingStatus
    {
        NotInLms,
        InTraining
    }
}
