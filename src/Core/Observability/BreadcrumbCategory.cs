/*
 * Category passed with each breadcrumb to AddBreadcrumb, naming the area it came from.
 */
namespace IceWhisper.Core.Observability;

public enum BreadcrumbCategory
{
    Pipeline,
    Ui,
    Settings,
    Model,
    Audio,
    System
}
