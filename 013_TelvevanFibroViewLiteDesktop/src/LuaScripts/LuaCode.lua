-- Physician comment of an exam. The program sets `exam` (the exam shown) and `Comments` (the items of the
-- comment dictionary); the script returns the comment text: the items whose Key names the exam's fibrosis
-- stage (from the liver stiffness E, kPa) and steatosis grade (from CAP, dB/m), one per line. Edit the keys and
-- cut-offs to the ones your institution uses.

local function stage(e)
  if e == nil then return nil end
  if e < 7.0 then return "F0-F1"
  elseif e < 9.5 then return "F2"
  elseif e < 12.5 then return "F3"
  else return "F4" end
end

local function grade(cap)
  if cap == nil then return nil end
  if cap < 238 then return "S0"
  elseif cap < 260 then return "S1"
  elseif cap < 290 then return "S2"
  else return "S3" end
end

local keys = { stage(tonumber(exam.Stiffness)), grade(tonumber(exam.CAP)) }
local text = ""
for i = 0, Comments.Count - 1 do
  local item = Comments[i]
  for _, key in pairs(keys) do
    if item.Key == key then
      text = text .. "\r\n" .. item.DisplayValue
    end
  end
end
return text
