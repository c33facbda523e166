namespace PelteRex.App;

/// <summary>
/// Evidence-only projection of the design-mode UI gate, as data,
/// without a WPF / STA harness.
/// </summary>
public sealed record UiGateReport(bool DesignMode,
                                  bool CatalogReady,
                                  bool ActionsEnabled,
                                  string FailureReason,
                                  bool AdvanceEnabled,
                                  bool AdvanceVisible,
                                  bool MockPanelVisible,
                                  bool MockInitEnabled,
                                  bool MockApplyEnabled,
                                  string FlowHeading,
                                  int CatalogRows);
