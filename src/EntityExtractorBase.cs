/*
 * Gives extractors a generic abstract base that holds an entity, an RTE view object and a DD
 * handle, and leaves the extraction itself to subclasses. Subclasses read DD properties through
 * GetDDProperty, which turns a nonzero status into the type's default value. CheckDDHandle and
 * ShowValidationResults report problems as submitted messages, and CheckDDHandle also throws.
 */
using System;
using torneTec.SystemDesk.Components.DDExtractor.Exceptions;
using torneTec.SystemDesk.Entities.EntityFoundation;
using torneTec.SystemDesk.Entities.EntityFoundation.Core;
using torneTec.SystemDesk.Core;
using torneTec.SystemDesk.DDExtractor.Messages;
using dsdddotnetapi;

using torneTec.Common.BasicVarDesc;

namespace torneTec.SystemDesk.Components.DDExtractor
{
  /// <summary>
  /// A base class to extract FunctionModeling object to Data Dictionay
  /// </summary>
  public abstract class EntityExtractorBase<EntityType> : IEntityExtractor
  {
    #region Private members

    private EntityType entity;
    /// <summary>
    /// Starts as the invalid-handle constant, so until DDID is set, CheckDDHandle reports that
    /// constant.
    /// </summary>
    private uint ddID = DdCDDConstants._NOT_A_DDHANDLE;
    private object rteViewEntity;
    #endregion

    #region Protected members

    /// <summary>
    /// Fits DD calls that fill a ref parameter and return a status, where zero means success.
    /// </summary>
    protected delegate UInt16 GetDDPropertyDelegate<DDPropertyType>(ref DDPropertyType param);
    protected bool RunsInteractive;
    protected IDDExtractor owner;

    #endregion

    #region IEntityExtractor Members

    public abstract void Extract(torneTec.SystemDesk.Components.RteGenerationController.ExportedTypes.IRte rteConfig, IOs osConfig);

    #endregion

    #region Constructor

    protected EntityExtractorBase(EntityType entity, object rteViewEntity, bool runsInteractive)
    {
      this.RunsInteractive = runsInteractive;
      this.entity = entity;
      this.rteViewEntity = rteViewEntity;
    }

    #endregion

    #region Public Properties

    public EntityType Entity
    {
      get
      { return entity; }
      set
      { entity = value; }
    }

    #endregion

    #region Non-Public Functions

    protected static DDPropertyType GetDDProperty<DDPropertyType>(GetDDPropertyDelegate<DDPropertyType> func)
    {
      DDPropertyType ddProperty = default(DDPropertyType);
      ushort ddReturnStatus = func(ref ddProperty);
      // Any nonzero status returns default, such as 0 for uint, so a failed read can't be told
      // apart from a stored zero.
      if (ddReturnStatus != 0)
      {
        // no property fo that element
        return default(DDPropertyType);
      }

      return ddProperty;
    }

    /// <summary>
    /// This function checks, if the handle is valid.
    /// </summary>
    /// <param name="handle"></param>
    protected void CheckDDHandle(uint handle)
    {
      // The message and exception carry the stored ddID, not the handle that was checked.
      if (DdCDDConstants._NOT_A_DDHANDLE == handle)
      {
        // Interactive runs also display the message; both paths submit it before throwing.
        if (this.RunsInteractive)
          (new DDObjectNotFoundErrorMessage(ddID.ToString())).Submit().Display();
        else
          (new DDObjectNotFoundErrorMessage(ddID.ToString())).Submit();
        throw new DDObjectNotFoundException(ddID);
      }
    }

    protected static bool ShowValidationResults(ValidationResults validationResults)
    {
      // Only null counts as success: a non-null but empty collection still returns false.
      if (validationResults != null)
      {
        foreach (ValidationResult res in validationResults)
        {
          (new ExtractElementNotSuccessfulWarningMessage(res.ObjectName, res.PropertyName, res.Reason)).Submit();
        }

        return false;
      }

      return true;
    }

    #endregion

    #region Properties

    public IDDExtractor Owner
    {
      get { return owner; }
      set { owner = value; }
    }

    public uint DDID
    {
      get { return ddID; }
      set { ddID = value; }
    }

    public object RteViewEntity
    {
      get { return rteViewEntity; }
    }


    #endregion
  }
}
