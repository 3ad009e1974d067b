-- World init script: the times of day and how each terrain is painted.
local wid = WorldInitData(96)

-- name, clut (see clut.lua), hour
local times = {
	{ "midnight", "midnight", 0 }, { "postMidnight", "midnight", 2 },
	{ "dawn1", "dawn", 5 }, { "dawn2", "dawn", 6 }, { "dawn3", "dawn", 7 },
	{ "preNoon", "noon", 10 }, { "noon", "noon", 12 }, { "postNoon", "noon", 15 },
	{ "dusk1", "dusk", 18 }, { "dusk2", "dusk", 19 }, { "dusk3", "dusk", 20 },
	{ "preMidnight", "midnight", 22 },
}
for i, t in ipairs(times) do
	wid:AddTimeOfDay(TimeOfDay(t[1], t[2], t[3]))
end

local function paint(name, ...)
	local tpd = TerrainPaintData(name)
	for i, col in ipairs({ ... }) do
		tpd:AddColor(col)
	end
	wid:AddTerrainPaintData(tpd)
	return tpd
end

paint("bare", "terr_bare1", "terr_bare2")
local ocean = paint("ocean", "terr_ocean")
ocean.IsWater = true
ocean.AudioCue = "ocean"
paint("beach", "terr_beach")
paint("snow1", "terr_snow1")
paint("snow2", "terr_snow1", "terr_snow2")

-- soil[Wet|Arid][Deep|Shallow][Limey|acidic][Mild|Cold]
for i, w in ipairs({ "W", "A" }) do
	for j, d in ipairs({ "D", "S" }) do
		for k, l in ipairs({ "L", "E" }) do
			for m, c in ipairs({ "M", "C" }) do
				local grass = (w == "W") and "terr_grass1" or "terr_grass2"
				paint("soil" .. w .. d .. l .. c, grass, (c == "M") and "terr_grass1" or "terr_soil")
			end
		end
	end
end

SetWorldInitData(wid)
