// Stand-in for the host application's view operation modes (Zenlelio.Micro.Processing.GUI.Interactor):
// what a mouse drag in a view does.
namespace Zenlelio.Micro.Processing.GUI.Interactor
{
    public enum ViewOperationModes
    {
        DirectManipulation,
        CreateMyToolMeasure,
        Rotate3D,
        Zoom,
        Pan,
        FlyThrough3D
    }
}
