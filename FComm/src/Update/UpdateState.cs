/*
 * Stages of an update: idle, checking, downloading, ready to apply and applying.
 */
namespace FComm.Update;

public enum UpdateState
{
    Idle,
    Checking,
    Downloading,
    ReadyToApply,
    Applying
}
