/*
 * Lists the capture, replay, screenshot, friend-request, update and failure signals.
 */
namespace Lanraro;

public enum CaptureSignal { ReplayOn, ReplayOff, ReplaySaved, RecordingStarted, RecordingSaved, ReplaySaving, RecordingStopped, Failed, ScreenshotSaved, FriendRequest, UpdateAvailable }
