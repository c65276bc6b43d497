/*
 * Contract for objects that ToCSV writes as their REST expression.
 */
namespace ALVORIA.CrmDataProvider.Interfaces
{
	public interface IRESTable
	{
		string RestExpression { get; }
	}
}
