/*
 * Lists the states the tray can report for the service.
 */
namespace FCommTray;

public enum FCommState { Unknown, Stopped, Starting, Running, Inactive }
