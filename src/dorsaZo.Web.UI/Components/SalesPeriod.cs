namespace dorsaZo.Web.UI.Components;

/// <summary>Période prédéfinie du tableau des ventes (résolue par <see cref="SalesFilterState.Range"/>).</summary>
public enum SalesPeriod { Today, Yesterday, Last7Days, ThisMonth, All, Custom }
