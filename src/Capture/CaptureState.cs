/*
 * Lists the states a capture session reports, from Off to NoSignal.
 */
using FlashCap;

namespace BrimeDor.Capture;

public enum CaptureState { Off, Connecting, Running, Unplugged, Busy, Stalled, BadFormat, NoSignal }
