/*
 * Carries one device property's code, type, flags, value, text and options.
 */
namespace BrimeDor.Camera;
public record PropInfo(ushort Code, ushort Type, bool Writable, bool Enabled, long Value, string Text, List<long> Options);
