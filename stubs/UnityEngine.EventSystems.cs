// Stand-in for Unity's UnityEngine.EventSystems: the drag handler interfaces and the pointer data the host hands them.
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public Vector2 position { get; set; }
        // An overlay canvas is pressed without a camera.
        public Camera pressEventCamera => null;
    }
}
