/*
 * Immutable pair of a gesture event type and, for Pose events, the decoded pose; other events
 * carry Unknown.
 */
namespace SelneTor.MyoArmbandAPI.Armband
{
    public class ClassifierEvent
    {
        public EClassifierEventType EventType { get; private set; }
        public EClassifierPose Pose { get; private set; }


        public ClassifierEvent(EClassifierEventType type, EClassifierPose pose)
        {
            this.EventType = type;
            this.Pose = pose;
        }

    }
}
