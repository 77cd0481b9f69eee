/*
 * Builds SNMP responses for Get and GetNext requests. Both go through HandleRequest, which looks
 * up each requested identifier in the data object store while holding its reader lock.
 * RetrieveForGet keeps the requested identifier, and RetrieveForGetNext returns whatever
 * identifier and value the store's GetNext yields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Implementation.Snmp.DataObjects;
using Replay.Core.Implementation.Snmp.Enums;
using Replay.Core.Implementation.Snmp.Messages;
using Replay.Core.Implementation.Snmp.Store;
using exceptions = Replay.Core.Implementation.Snmp.Exceptions;

namespace Replay.Core.Implementation.Snmp
{
	public class SnmpRequestHandler : ISnmpRequestHandler, ISnmpRequestVisitor<ISnmpMessage>
	{
		private readonly ISnmpDataObjectStore _store;

		public SnmpRequestHandler(ISnmpDataObjectStore store)
		{
			_store = store;
		}

		public ISnmpMessage HandleGet(ISnmpRequestGet request)
		{
			return HandleRequest(request, RetrieveForGet);
		}

		public ISnmpMessage HandleGetNext(ISnmpRequestGetNext request)
		{
			return HandleRequest(request, RetrieveForGetNext);
		}

		private ISnmpMessage HandleRequest(ISnmpRequest request, Func<SnmpObjectIdentifier, KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>> retriever)
		{
			var variables = new Dictionary<SnmpObjectIdentifier, ISnmpDataObject>();
			// Gives the 1-based position of the variable being looked up. If the third of five
			// variables is missing, the error response carries index 3.
			var variableIndex = 1;
			try
			{
				_store.EnterReader();
				foreach (var variable in request.Variables)
				{
					var result = retriever(variable);
					// Each result key must be unique, since Add throws on a key that is already
					// present.
					variables.Add(result.Key, result.Value);
					variableIndex++;
				}

				return new SnmpResponse(request.Community, request.Id, SnmpError.NoError, 0, variables);
			}
			catch (exceptions.SnmpDataObjectStoreNotFoundException)
			{
				// For a missing object, the response drops every retrieved value and echoes all
				// requested identifiers with null values.
				return new SnmpResponse(request.Community, request.Id, SnmpError.NoSuchName, variableIndex, request.Variables.ToDictionary(x => x, x => (ISnmpDataObject)null));
			}
			finally
			{
				_store.ExitReader();
			}
		}

		private KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> RetrieveForGet(SnmpObjectIdentifier id)
		{
			return new KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject>(id, _store.GetValue(id));
		}

		private KeyValuePair<SnmpObjectIdentifier, ISnmpDataObject> RetrieveForGetNext(SnmpObjectIdentifier id)
		{
			return _store.GetNext(id);
		}
	}
}
