/*
 * Names the upload states a local item can be reported in.
 */
namespace DorneRa.Application.Abstractions;

public enum LocalUploadState
{
    Confirmed,
    Pending,
    NotEnrolled,
    Unverified,
    NotApplicable,
}
