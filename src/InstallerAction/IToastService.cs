namespace LandaNex;

/// <summary>Shows toast notifications.</summary>
internal interface IToastService
{
    void Show(ToastMessage message);
}
