/*
 * Signals, with a fixed Chinese message asking to re-register, that this device was revoked.
 */
using System;

namespace StoreStatus.Windows;

public sealed class ClientRevokedException : InvalidOperationException
{
    public ClientRevokedException() : base("设备已被吊销，请重新注册") { }
}
