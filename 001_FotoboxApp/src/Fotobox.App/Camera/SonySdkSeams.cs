namespace Fotobox.App.Camera;

/// <summary>
/// Die Teile des Sony Camera Remote SDK, die <see cref="SonyCamera"/> braucht. Jede Zahl ist ein
/// Sony-Fehlercode, 0 heißt „in Ordnung“. Umgesetzt von <see cref="SonyNative"/>; Tests reichen eine
/// eigene Fassung herein.
/// </summary>
public interface ISonySdk
{
    bool Init();
    void Release();
    int EnumCameras(TimeSpan timeout, out IReadOnlyList<SonyCameraInfo> cameras);
    void ReleaseCameraList();
    int Connect(SonyCameraInfo camera, ISonyEvents events, out long handle);
    int Disconnect(long handle);
    int ReleaseDevice(long handle);
    int SetSaveInfo(long handle, string folder, string prefix, int number);
    int GetProperty(long handle, uint code, out SonyProperty? property);
    int SetProperty(long handle, uint code, ulong value, uint dataType);
    int SendCommand(long handle, uint command, ushort parameter);
    int SetDeviceSetting(long handle, uint key, uint value);
    int GetLiveViewImage(long handle, out byte[]? jpeg);
}

/// <summary>Die Rückrufe des Sony-SDK an die verbundene Kamera (auf dem Thread des SDK).</summary>
public interface ISonyEvents
{
    void OnConnected();
    void OnDisconnected(uint error);
    void OnError(uint error);
    void OnWarning(uint warning);
    void OnPropertyChanged(IReadOnlyList<uint> codes);
    void OnCompleteDownload(string path);
}
