/*
 * Prints the SMO object types the program knows by name, one per line, using SmoHelper.GetTypeName
 * for the text shown. The list lives in the static SmoTypes array, and Execute only iterates it.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Broker;

namespace smoscript.Command
{
	class HelpSortTypes : ICommand
	{
		/// <summary>
		/// The printed order is this array order, since nothing here sorts it.
		/// </summary>
		internal static readonly Type[] SmoTypes = new Type[]{
			typeof(ApplicationRole),
			typeof(ServiceBroker),
			typeof(Default),
			typeof(ExtendedStoredProcedure),
			typeof(FullTextCatalog),
			typeof(MessageType),
			typeof(PartitionFunction),
			typeof(PartitionScheme),
			typeof(DatabaseRole),
			typeof(RemoteServiceBinding),
			typeof(Rule),
			typeof(Schema),
			typeof(ServiceContract),
			typeof(ServiceQueue),
			typeof(ServiceRoute),
			typeof(SqlAssembly),
			typeof(StoredProcedure),
			typeof(Synonym),
			typeof(Table),
			typeof(User),
			typeof(UserDefinedAggregate),
			typeof(UserDefinedDataType),
			typeof(UserDefinedFunction),
			typeof(UserDefinedType),
			typeof(View),
			typeof(XmlSchemaCollection),

			typeof(SymmetricKey),
			typeof(Certificate),
			typeof(AsymmetricKey),
			typeof(UserDefinedTableType),
			typeof(PlanGuide),
			typeof(DatabaseEncryptionKey),
			typeof(DatabaseAuditSpecification),
			typeof(FullTextStopList),
			typeof(SearchPropertyList),
			typeof(Sequence),
			typeof(SecurityPolicy),
			typeof(ExternalDataSource),
			typeof(ExternalFileFormat),
			typeof(ColumnMasterKey),
			typeof(ColumnEncryptionKey),
			typeof(QueryStoreOptions),
			typeof(DatabaseScopedCredential),
			typeof(DatabaseScopedConfiguration),
			typeof(ExternalLibrary),
			};

		public void Execute(Output output, Parameters p, SmoBuilder smo)
		{
			output.WriteLine("Supported SMO Type Names:");
			// No server connection is opened to print this list.
			foreach (Type t in SmoTypes)
				output.WriteLine(SmoHelper.GetTypeName(t));
		}
	}

}
