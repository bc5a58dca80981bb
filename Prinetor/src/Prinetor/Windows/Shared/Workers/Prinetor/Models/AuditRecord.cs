/*
 * Turns one audit result into a serializable record. The record holds a fixed set of user
 * identifiers, extra identifiers named by the audit's audience collection, and violations built
 * from the result's schema errors. Violations with the same path and type are merged into one, and
 * that one lists the audience ids of all merged errors. AuditViolation maps each error to a type,
 * a slash-prefixed path and a rule. SanitizeIdentifiers can later cut the identifiers down to the
 * object GUID alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prinetor.Windows.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;


namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class AuditRecord
  {    
    #region Construction

    public AuditRecord()
    {
      identifiers = new List<AuditRecordIdentifier>();
      violations = new List<AuditViolation>();
    }

    /// <summary>
    /// The fixed identifiers tolerate a null result through ?., but the loops below read result and
    /// audit directly, so both must be non-null there.
    /// </summary>
    public AuditRecord(AuditResult result, Audit audit)
    {
      identifiers = new List<AuditRecordIdentifier>();
      violations = new List<AuditViolation>();

      identifiers = new List<AuditRecordIdentifier>();
      identifiers.Add(new AuditRecordIdentifier()
      {
        Identifier = "objectguid",
        Value = result?.User.ObjectGuidBytes
      });
      identifiers.Add(new AuditRecordIdentifier()
      {
        Identifier = "distinguishedname",
        Value = result?.User.DistinguishedName
      });
      identifiers.Add(new AuditRecordIdentifier()
      {
        Identifier = "mail",
        Value = result?.User.Email
      });
      identifiers.Add(new AuditRecordIdentifier()
      {
        Identifier = "sipaddress",
        Value = result?.User.SipAddress
      });

      // Each configured name becomes an entry: "manager" takes the user's Manager, any other name
      // takes the matching user property, and a name with no property keeps a null value.
      foreach (string audiencesIdentifier in audit.audiences.Identifiers)
      {
        AuditRecordIdentifier identifier = new AuditRecordIdentifier()
        {
          Identifier = audiencesIdentifier,
          Value = null
        };

        switch (audiencesIdentifier)
        {
          case "manager":
            identifier.Value = result.User.Manager;
            break;
          default:
            if (result.User.Properties.ContainsKey(audiencesIdentifier))
            {
              identifier.Value = result.User.Properties[audiencesIdentifier];
            }

            break;
        }
        // The comparison is case-sensitive. A name already present is skipped, so a configured
        // "mail" leaves the fixed mail entry in place, and a name listed twice is added once.
        if (identifiers.All(existing => existing.Identifier != audiencesIdentifier))
        {
          identifiers.Add(identifier);
        }
      }

      foreach (AuditError error in result.Errors)
      {
        List<AuditViolation> auditViolations = new List<AuditViolation>();
        // For a required error, Value holds the missing property names, and each name becomes its
        // own violation. When Value is not a collection, the error adds no violation.
        if (error.ErrorType == ErrorType.Required)
        {
          System.Collections.ICollection neededProperties = error.Value as System.Collections.ICollection;
          if (neededProperties != null)
            foreach (object missingProperty in neededProperties)
            {
              AuditViolation v = new AuditViolation(error);
              // This replaces the path taken from the error, so a missing "mail" gets the path
              // "/mail".
              v.Path = missingProperty.ToString();
              auditViolations.Add(v);
            }
        }
        else
        {
          AuditViolation v = new AuditViolation(error);
          auditViolations.Add(v);
        }

        foreach (AuditViolation violation in auditViolations)
        {
          // The merge key is path plus type. If two audiences both miss "mail", the record gets
          // one "missing" violation at "/mail" that lists both audience ids. AddRange does not
          // remove duplicates, so the same audience id can appear twice.
          AuditViolation alreadyCatalogued = violations.FirstOrDefault(v => v.Path == violation.Path && v.ViolationType == violation.ViolationType);
          if (alreadyCatalogued != null)
          {
            alreadyCatalogued.Audiences.AddRange(violation.Audiences);
          }
          else
          {
            violations.Add(violation);
          }
        }
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Matches "objectguid" case-insensitively and drops every other identifier. If nothing
    /// matches, the list is left holding one null entry.
    /// </summary>
    public void SanitizeIdentifiers()
    {
      AuditRecordIdentifier identifier = identifiers.FirstOrDefault(i => i.Identifier.ToLower() == "objectguid");

      identifiers = new List<AuditRecordIdentifier>();
      identifiers.Add(identifier);
    }

    #endregion

    #region Properties

    public string id { get; set; }

    public List<AuditRecordIdentifier> identifiers { get; set; }

    public List<AuditViolation> violations { get; set; }

    #endregion
  }

  /// <summary>
  /// Value is object so it can hold GUID bytes, strings or any user property value.
  /// </summary>
  public class AuditRecordIdentifier
  {
    [JsonProperty(PropertyName = "identifier")]
    public string Identifier { get; set; }

    [JsonProperty(PropertyName = "value")]
    public object Value { get; set; }
  }

  public class AuditViolation
  {

    #region Construction

    public AuditViolation()
    {
      Audiences = new List<string>();
    }

    /// <summary>
    /// Required errors get the fixed rule "#/required". Other errors use the fragment of their
    /// schema id, which includes the leading "#".
    /// </summary>
    public AuditViolation(AuditError error)
    {
      ViolationType = MapValidationErrorToType(error);
      Path = error.Path;

      if (error.ErrorType == ErrorType.Required)
      {
        Rule = "#/required";
      }
      else
      {
        Rule = error.SchemaId.Fragment;
      }

      Audiences = new List<string>();
      Audiences.AddRange(error.Audience.Select(a => a.AudienceId));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Required maps to "missing" and every other listed error kind maps to "failed". A value
    /// outside the list throws.
    /// </summary>
    private string MapValidationErrorToType(AuditError error)
    {
      switch (error.ErrorType)
      {
        case ErrorType.None:
        case ErrorType.MultipleOf:
        case ErrorType.Maximum:
        case ErrorType.Minimum:
        case ErrorType.MaximumLength:
        case ErrorType.MinimumLength:
        case ErrorType.Pattern:
        case ErrorType.AdditionalItems:
        case ErrorType.Items:
        case ErrorType.MaximumItems:
        case ErrorType.MinimumItems:
        case ErrorType.UniqueItems:
        case ErrorType.MaximumProperties:
        case ErrorType.MinimumProperties:
        case ErrorType.AdditionalProperties:
        case ErrorType.Dependencies:
        case ErrorType.Enum:
        case ErrorType.Type:
        case ErrorType.AllOf:
        case ErrorType.AnyOf:
        case ErrorType.OneOf:
        case ErrorType.Not:
        case ErrorType.Format:
        case ErrorType.Id:
        case ErrorType.PatternProperties:
        case ErrorType.Validator:
          return "failed";
        case ErrorType.Required:
          return "missing";
        default:
          throw new ArgumentOutOfRangeException(nameof(error.ErrorType), error.ErrorType, null);
      }
    }

    #endregion

    #region Properties

    [JsonProperty(PropertyName = "type")]
    public string ViolationType { get; set; }

    private string _path;

    [JsonProperty(PropertyName = "path")]
    public string Path
    {
      get { return _path; }
      // The setter always prepends a slash, so assigning "mail" stores "/mail" and assigning null
      // stores "/". Writing the value it just read adds a second slash, as in "//mail".
      set { _path = "/" + value; }
    }

    [JsonProperty(PropertyName = "rule")]
    public string Rule { get; set; }

    [JsonProperty(PropertyName = "audiences")]
    public List<string> Audiences { get; set; }

    #endregion
  }
}
