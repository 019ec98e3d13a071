/*
 * Two static no-op methods; calling either has no effect.
 */
namespace App.Tools {
    public static class IOSAudioSession {
        public static void StartPlayback() { }
        public static void RouteToSpeaker() { }
    }
}
