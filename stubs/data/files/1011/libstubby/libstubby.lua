local MAJOR, MINOR = "LibStubby", 1
LibStubby = LibStubby or { libs = {}, minors = {} }
function LibStubby:NewLibrary(major, minor)
  if (self.minors[major] or 0) >= minor then return nil end
  self.minors[major] = minor
  self.libs[major] = self.libs[major] or {}
  return self.libs[major]
end
