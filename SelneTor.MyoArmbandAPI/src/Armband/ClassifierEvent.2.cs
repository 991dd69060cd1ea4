/*
 * Holds a classifier event type and its pose, fixed at construction; the pose is Unknown unless
 * the type is Pose.
 */
namespace SelneTor.MyoArmbandAPI.Armband
{
    public class ClassifierEvent
    {
        public EClassifierEventType EventType { get; private set; }
        public EClassifierPose Pose { get; private set; }

        public ClassifierEvent(EClassifierEventType type, EClassifierPose pose) 
        {
            EventType = type;
            Pose = pose;
        }
    }
}
