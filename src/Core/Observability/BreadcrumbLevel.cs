/*
 * Breadcrumb severity, with implicit values from Debug (0) up to Error (3).
 */
namespace IceWhisper.Core.Observability;

public enum BreadcrumbLevel
{
    Debug,
    Info,
    Warning,
    Error
}
