/*
 * Ten single-bit flags. ShiftOpened and OpenShift both name 4, so either one tests the same bit.
 */
using System;

[Flags]
internal enum Features
{
    Feature1 = 1,
    Feature2 = 2,
    Feature4 = 4,
    Feature8 = 8,
    Feature16 = 16,
    Feature32 = 32,
    Feature64 = 64,
    Feature128 = 128,
    Feature256 = 256,
    Feature512 = 512,
    DateConfirmationRequired = Feature1,
    ShiftOpened = Feature4,
    OpenShift = Feature4,
    ShiftExpired = Feature8,
    RegistrationPending = Feature32,
    DocumentOpen = Feature64,
}
