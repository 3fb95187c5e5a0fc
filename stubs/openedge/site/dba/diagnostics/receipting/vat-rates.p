/* Sample Dalrofen receipting diagnostic, shipped by the stand-in site (stubs/openedge/make-site)
   in place of the application's own: every VAT rate parameter (Parameter.Code "VAT-...") holds a
   percentage from 0 to 100. Read-only. */
DEFINE VARIABLE dRate  AS DECIMAL NO-UNDO.
DEFINE VARIABLE iCount AS INTEGER NO-UNDO.

FOR EACH Parameter NO-LOCK WHERE Parameter.Code BEGINS "VAT-":
    iCount = iCount + 1.
    dRate = DECIMAL(Parameter.Value) NO-ERROR.
    PUT UNFORMATTED "VATRATE|" Parameter.Code "|" Parameter.Value "|"
        (IF ERROR-STATUS:ERROR OR dRate < 0 OR dRate > 100 THEN "BAD" ELSE "OK") SKIP.
END.
IF iCount = 0 THEN
    PUT UNFORMATTED "VATRATE-NONE|no VAT rate parameter (VAT-...) is set: a payment with VAT cannot be declared" SKIP.
PUT UNFORMATTED "VATRATE-COUNT|" iCount SKIP.
