namespace BridaVan.Tools.Android;

/// <summary>
/// Android key codes by the names <c>input keyevent</c> and <c>input keycombination</c> take
/// (Android's <c>KEYCODE_</c> names without the prefix).
/// </summary>
#pragma warning disable CA1707 // the names are Android's own
public enum AndroidKey
{
    HOME, BACK, MENU, APP_SWITCH, SEARCH, POWER, SLEEP, WAKEUP, CAMERA, SETTINGS, NOTIFICATION,
    VOLUME_UP, VOLUME_DOWN, VOLUME_MUTE, MUTE,
    DPAD_UP, DPAD_DOWN, DPAD_LEFT, DPAD_RIGHT, DPAD_CENTER,
    ENTER, TAB, SPACE, DEL, FORWARD_DEL, ESCAPE, INSERT, MOVE_HOME, MOVE_END, PAGE_UP, PAGE_DOWN,
    SHIFT_LEFT, SHIFT_RIGHT, CTRL_LEFT, CTRL_RIGHT, ALT_LEFT, ALT_RIGHT, META_LEFT, META_RIGHT, CAPS_LOCK,
    COPY, CUT, PASTE,
    MEDIA_PLAY_PAUSE, MEDIA_PLAY, MEDIA_PAUSE, MEDIA_STOP, MEDIA_NEXT, MEDIA_PREVIOUS,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}
