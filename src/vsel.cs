/*
 * Value-type holder for a Ref, built implicitly from one and printed through it.
 */
namespace BreakStep {
  struct vsel {
    public Ref rv;
    static public implicit operator vsel(Ref p_rv) {
      return new vsel { rv=p_rv };
    }
    public override string ToString()
    {
      return rv.ToString();
    }
  }
}
