/*
 * Represents one named variable as a read-only REST entity whose ID is the name and whose Value is
 * fixed when it is constructed.
 */
using System.Collections;
using System.Collections.Generic;
using Galdezo.Rest;
using Galdezo.Rest.Internal;
using Galdezo.Rest.Annotations;
using Microsoft.Win32;
using Galdezo.API.Server.V2;

namespace Galdezo.Agent.BLL
{
	public class Variable : Entity<string>
	{
		readonly string id; //variable name
		readonly string value; //variable value

		[RestProperty]
		public override string ID { get { return id; } }

		[RestProperty]
		public string Value { get { return value; } }

		/// <summary>
		/// Internal, so variables are created only inside this assembly.
		/// </summary>
		internal Variable(string name, string value)
		{
			{ id = name; this.value = value; }
		}

		//annotations (visit attributes)
		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
		{
			// Only full OData metadata gets the Computed and Immutable annotations, both false;
			// other levels get an empty array.
			if (request.Metadata == ODataMetadataLevel.Full)
			{
				return new IRestAnnotation[] {
					new RestBooleanAnnotation("Org.OData.Core.V1.Computed", false),
					new RestBooleanAnnotation("Org.OData.Core.V1.Immutable", false)
				};
			}
			return new IRestAnnotation[0];
		}
	}
}
