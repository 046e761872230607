/*
 * Names three help topics for feedback, numbered 0 to 2.
 */
namespace BelbeFen;

internal enum FeedbackHelpTopic
{
    Rewards = 0,
    Capture = 1,
    Privacy = 2,
}
