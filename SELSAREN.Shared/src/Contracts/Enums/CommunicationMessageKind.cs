/*
 * Main message (0, the default) or intro message (1).
 */
namespace SELSAREN.Shared.Contracts.Enums;

public enum CommunicationMessageKind
{
    Main = 0,
    Intro = 1
}
