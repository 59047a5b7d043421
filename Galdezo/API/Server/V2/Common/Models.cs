/*
 * Describes packages as the zone server sends them. A Package3 carries its version, filters,
 * variables and action sets, and each action set carries its actions. Actions and filters link to
 * other entities through EntityAttribute, and Filters combines FilterSets under a
 * FilterSetOperator.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL;

namespace Galdezo.API.Server.V2.Common
{
	public class PackageVersion
	{
		public Guid id;
		public int version;
	}

	/// <summary>A package snapshot as the zone server sends it.</summary>
	public class Package3
	{
		public Guid id;
		public PackageStage stage;
		public string name;
		/// <summary>
		/// version, filters, variables and actionSets start non-null and enabled starts true, so a
		/// package built without them is enabled and has empty contents.
		/// </summary>
		public PackageVersion version = new PackageVersion();
		public bool enabled = true;
		public bool offline;
		public Filters filters = new Filters();
		public VariableSet variables = new VariableSet();
		public List<ActionSet> actionSets = new List<ActionSet>();
	}

	public class ActionSet
	{
		public ActionSetType type;
		public string name;
		public string collection;
		public ActionSetFrequency frequency;
		public bool ignoreError;
		public bool singleAction;
		/// <summary>
		/// Unlike Package3.filters, this field has no initializer and can be null, as can
		/// Action.filters and Action.attributes.
		/// </summary>
		public Filters filters;
		public List<Action> actions = new List<Action>();
	}

	public class Action
	{
		public Guid actionId;
		public string type;
		public Galdezo.Deploy.ActionContext context;
		public string name;
		public string data;
		public bool ignoreError;
		public Filters filters;
		public List<EntityAttribute> attributes;
	}

	/// <summary>A link from an action or filter to another entity (content file, credential, link).</summary>
	public class EntityAttribute
	{
		public EntityAttributeType type;
		public string name;
		public Guid? link;
		public Dictionary<string, object> entity;
		public Dictionary<string, object> data;
	}

	public class Filters
	{
		/// <summary>
		/// The operator defaults to And, the first FilterSetOperator value.
		/// </summary>
		public FilterSetOperator @operator;
		public List<FilterSet> filterSets = new List<FilterSet>();
	}

	public class FilterSet
	{
		public List<Filter> filters = new List<Filter>();
	}

	public class Filter
	{
		public string type;
		public Galdezo.Deploy.FilterOperator @operator;
		public string data;
		public string value;
		public List<EntityAttribute> attributes;
	}

	public class Content
	{
		public Guid id;
		public string filename;
		public long size;
		public string hash;
	}

	public class VariableSet
	{
		public List<Variable> variables = new List<Variable>();
	}

	public class Variable
	{
		public string Key;
		public string Value;
		public bool sensitive;
		/// <summary>Whether the value is a path (Resolve turns paths back into this variable).</summary>
		public bool path;
		public Guid? link;
	}
}
