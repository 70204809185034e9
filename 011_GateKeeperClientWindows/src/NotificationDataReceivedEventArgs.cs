/*
 * Wraps a notification result for OnNotificationDataReceived: a fetched one with a non-empty
 * message, or any pushed one.
 */
using System;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class NotificationDataReceivedEventArgs : EventArgs
{
    public Result<Notification> NotificationResult { get; }


    public NotificationDataReceivedEventArgs(Result<Notification> notificationResult)
    {
        NotificationResult = notificationResult;
    }
}
